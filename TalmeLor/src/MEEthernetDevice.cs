/*
 * An ICommDevice that finds its unit over Ethernet. ScanForDevice starts one probe per libpcap
 * adapter in parallel, and each probe opens an EthernetProtocolDevice and asks for the firmware
 * version. The first probe whose reply passes the Identifier test becomes activeDevice, its
 * traffic events are turned into IOReport events, and DeviceFound is raised. Every command method
 * forwards to activeDevice, or returns Failed when there is none. Close detaches and drops the
 * active device, so DeviceConnected becomes false and the next scan can run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SharpPcap.LibPcap;
using SharpPcap;


namespace TalmeLor
{
    public class MEEthernetDevice : ICommDevice
    {

        /// <summary>
        /// Null while no unit is connected. It is set only by the winning probe's CompareExchange
        /// and cleared only by Close.
        /// </summary>
        EthernetProtocolDevice activeDevice;

        public event EventHandler<IOReportEventArgs> IOReport;

        public event EventHandler DeviceFound;

        protected virtual void OnDeviceFound()
        {
            DeviceFound?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnIOReport(IOReportEventArgs args)
        {
            IOReport?.Invoke(this, args);
        }

        /// <summary>
        /// True from the moment a probe wins until Close, whatever the state of the link; the
        /// keep-alive probe in CommInterface is what calls Close.
        /// </summary>
        public bool DeviceConnected
        {
            get
            {
                if (activeDevice != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public ulong Errors
        {
            get
            {
                if (activeDevice != null)
                {
                    return activeDevice.Errors;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// An empty value accepts any unit that answers; otherwise the version text must contain
        /// this value.
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Set by each accepted probe before it tries to become the active device. It holds the
        /// first two characters of the version text when Identifier is empty, and Identifier itself
        /// otherwise.
        /// </summary>
        string connectedDeviceID = "";
        public string ConnectedDeviceID
        {
            get { return connectedDeviceID; }
        }

        public bool LegacyVersionCommand { get; set; }

        public int ReceiveBufferSize { get; set; }

        /// <summary>
        /// Probes still running. A new scan starts only when this is zero, so calling ScanForDevice
        /// again while probes are pending does nothing.
        /// </summary>
        int searchingThreads = 0;

        public MEEthernetDevice()
        {
            // A single space is not empty, so by default a unit is accepted only if its version
            // text contains a space.
            Identifier = " ";
            // Given to each probe as its kernel capture buffer size.
            ReceiveBufferSize = 65000000;
        }

        #region ICommDevice Members
        public void Close()
        {
            if (activeDevice != null)
            {
                // Handlers are removed before closing, so no IOReport is raised for this device
                // after Close.
                activeDevice.PacketReceived -= new EventHandler<PacketEventArgs>(ethernet_PacketReceived);
                activeDevice.PacketSent -= new EventHandler<PacketEventArgs>(ethernet_PacketSent);
                activeDevice.Close();
                activeDevice = null;
            }
        }

        public void ScanForDevice()
        {
            if (searchingThreads == 0)
            {
                LibPcapLiveDeviceList devices = LibPcapLiveDeviceList.Instance;
                // The count is set before any probe starts, so an early finisher cannot bring it
                // to zero too soon. With no adapters it stays zero, and the next call lists the
                // adapters again.
                searchingThreads = devices.Count;
                foreach (LibPcapLiveDevice device in devices)
                {
                    DetectDeviceDelegate checkDevice = new DetectDeviceDelegate(CheckDevice);
                    checkDevice.BeginInvoke(device, new AsyncCallback(CheckDeviceComplete), checkDevice);
                }
            }
        }

        public CommResult GetFirmwareVersion(out string firmwareVersion)
        {
            if (activeDevice != null)
            {
                return activeDevice.GetFirmwareVersion(out firmwareVersion);
            }
            else
            {
                firmwareVersion = "";
                return CommResult.Failed;
            }
        }

        public CommResult ReceivePacket(int timeout, out byte[] receivedPacket)
        {
            if (activeDevice != null)
            {
                return activeDevice.ReceivePacket(timeout, out receivedPacket);
            }
            else
            {
                receivedPacket = null;
                return CommResult.Failed;
            }
        }

        public CommResult ReceivePackets(int expected, int timeout, out List<byte[]> receivedPackets)
        {
            if (activeDevice != null)
            {
                return activeDevice.ReceivePackets(expected, timeout, out receivedPackets);
            }
            else
            {
                receivedPackets = null;
                return CommResult.Failed;
            }
        }

        public CommResult SendCommand(byte[] datagram, int timeout, out byte[] receivedMessage)
        {
            if (activeDevice != null)
            {
                return activeDevice.SendCommand(datagram, timeout, out receivedMessage);
            }
            else
            {
                receivedMessage = null;
                return CommResult.Failed;
            }
        }

        public void SendCommandNoResponse(byte[] datagram)
        {
        }

        /// <summary>
        /// Sends straight out without touching the reply queue. With no active device the datagram
        /// is dropped without any error.
        /// </summary>
        public void SendOverrideCommand(byte[] datagram)
        {
            if (activeDevice != null)
            {
                activeDevice.SendPacket(datagram);
            }

        }
        #endregion

        /// <summary>
        /// Runs once per adapter on a pool thread. An adapter that does not answer, or whose
        /// version text fails the Identifier test, is closed again at the end.
        /// </summary>
        void CheckDevice(LibPcapLiveDevice device)
        {
            EthernetProtocolDevice tempDevice = new EthernetProtocolDevice(device);
            tempDevice.KernelBufferSize = (uint)ReceiveBufferSize;
            tempDevice.LegacyVersionCommand = LegacyVersionCommand;
            string version = "";
            CommResult result = CommResult.Failed;
            try
            {
                // A device that cannot be opened or cannot send (libpcap's "any", netfilter, D-Bus) is passed over
                tempDevice.Open();
                result = tempDevice.GetFirmwareVersion(out version);
            }
            catch (PcapException)
            {
            }
            if (result == CommResult.Success)
            {
                bool accepted = false;
                if (Identifier == "")
                {
                    accepted = true;
                    // The version text is always 7 characters on success, so taking the first two
                    // cannot run past its end.
                    connectedDeviceID = version.Substring(0, 2);
                }
                else if (version.Contains(Identifier))
                {
                    accepted = true;
                    connectedDeviceID = Identifier;
                }
                if (accepted)
                {
                    // Probes run in parallel: only the first to answer becomes the active device, the others are closed
                    if (Interlocked.CompareExchange(ref activeDevice, tempDevice, null) == null)
                    {
                        tempDevice.PacketReceived += new EventHandler<PacketEventArgs>(ethernet_PacketReceived);
                        tempDevice.PacketSent += new EventHandler<PacketEventArgs>(ethernet_PacketSent);
                        OnDeviceFound();
                        return;
                    }
                }
            }
            // Reached by probes that failed, were rejected or lost the race, so only the winner
            // keeps its capture open.
            tempDevice.Close();
        }

        private void ethernet_PacketSent(object sender, PacketEventArgs e)
        {
            OnIOReport(new IOReportEventArgs(IOType.Output, PortType.Ethernet, e.SourceMacAddress.ToString(), e.PacketBytes));
        }

        private void ethernet_PacketReceived(object sender, PacketEventArgs e)
        {
            // PortID is the address carried in the event arguments, formatted as text.
            OnIOReport(new IOReportEventArgs(IOType.Input, PortType.Ethernet, e.SourceMacAddress.ToString(), e.PacketBytes));
        }

        /// <summary>
        /// EndInvoke rethrows any exception from the probe; it is ignored so the counter below is
        /// always decremented and scanning can start again.
        /// </summary>
        private void CheckDeviceComplete(IAsyncResult result)
        {
            try
            {
                ((DetectDeviceDelegate)result.AsyncState).EndInvoke(result);
            }
            catch (Exception)
            {
                // A probe that throws passes over its device, as one that gets no answer does
            }
            Interlocked.Decrement(ref searchingThreads);
        }
    }
}
