/*
 * Exchanges raw Ethernet frames with one unit through a libpcap capture device, picking out frames
 * by a fixed pair of MAC addresses. SendPacket puts the two addresses and a two-byte big-endian
 * length in front of a datagram. On the capture thread, device_OnPacketArrival checks the
 * addresses of each frame, cuts out its payload, queues it in packetBuffer and signals
 * waitForPackets once expectedPacketCount payloads are waiting. SendCommand, ReceivePacket and
 * ReceivePackets run one at a time under _functionLock; each sets the expected count, waits on the
 * event and takes payloads from the front of the queue. Open must be called before any send, and
 * Close stops the capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SharpPcap;
using SharpPcap.LibPcap;

namespace TalmeLor
{
    class EthernetProtocolDevice : IDisposable
    {

        /// <summary>
        /// Offset of the received payload: six bytes past the 14-byte address and length header.
        /// The length field counts those six bytes, which is why 6 is subtracted from it.
        /// </summary>
        const int ethernetHeaderLength = 20;

        //variables
        private LibPcapLiveDevice device;
        /// <summary>
        /// Default addresses. Outgoing frames carry the destination address first; incoming frames
        /// are accepted only with the pair reversed, that is, frames sent back to this side.
        /// </summary>
        PhysicalAddress destinationMacAddr = PhysicalAddress.Parse("00-50-C2-AE-40-01");
        PhysicalAddress sourceMacAddr = PhysicalAddress.Parse("00-50-C2-AE-40-00");

        /// <summary>
        /// Counts SendCommand calls that failed to send or got no reply.
        /// </summary>
        ulong errors;

        /// <summary>
        /// A 1 ms capture read timeout, so arriving frames are passed to the handler promptly
        /// rather than batched.
        /// </summary>
        private int readTimeout = 1; //ms
        /// <summary>
        /// Keeps one exchange from clearing the buffer or changing the expected count while another
        /// exchange is still waiting.
        /// </summary>
        private object _functionLock = new object();

        AutoResetEvent waitForPackets = new AutoResetEvent(false);

        /// <summary>
        /// FIFO of received payloads, shared with the capture thread. It also serves as its own
        /// lock.
        /// </summary>
        List<byte[]> packetBuffer = new List<byte[]>();

        /// <summary>
        /// Threshold at which the capture thread sets waitForPackets. Callers set it before they
        /// reset the event and wait.
        /// </summary>
        int expectedPacketCount;

        public event EventHandler<PacketEventArgs> PacketReceived;
        public event EventHandler<PacketEventArgs> PacketSent;

        //functions
        protected virtual void OnPacketReceived(PacketEventArgs args)
        {
            PacketReceived?.Invoke(this, args);
        }

        protected virtual void OnPacketSent(PacketEventArgs args)
        {
            PacketSent?.Invoke(this, args);
        }

        public PhysicalAddress DestinationMacAddress
        {
            get
            {
                return destinationMacAddr;
            }
            set
            {
                destinationMacAddr = value;
            }
        }

        public ulong Errors
        {
            get
            {
                return errors;
            }
        }

        public PhysicalAddress SourceMacAddress
        {
            get
            {
                return sourceMacAddr;
            }
            set
            {
                sourceMacAddr = value;
            }
        }

        public bool LegacyVersionCommand { get; set; }

        /// <summary>
        /// Passed as the capture buffer size when Open runs, so it must be set before Open and be
        /// no larger than int.MaxValue.
        /// </summary>
        public uint KernelBufferSize { get; set; }

        public EthernetProtocolDevice(LibPcapLiveDevice device)
        {
            this.device = device;
            LegacyVersionCommand = false; // Set default version command to MESV

            //Set default buffer size 
            KernelBufferSize = 65000000;
        }

        /// <summary>
        /// The arrival handler is attached before capture starts, so no early frame is missed.
        /// Promiscuous mode lets frames addressed to SourceMacAddress through even when that is not
        /// the adapter's own address.
        /// </summary>
        public void Open()
        {
            device.OnPacketArrival += new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);
            device.Open(new DeviceConfiguration { Mode = DeviceModes.Promiscuous, ReadTimeout = readTimeout, BufferSize = (int)KernelBufferSize });
            device.OnCaptureStopped += new SharpPcap.CaptureStoppedEventHandler(device_OnCaptureStopped);
            device.StartCapture();
        }

        private void device_OnCaptureStopped(object sender, CaptureStoppedEventStatus status)
        {
        }

        public void Close()
        {
            // A new delegate to the same method compares equal, so this removes the handler that
            // Open attached.
            device.OnPacketArrival -= new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);


            // Errors while stopping the capture are ignored, so the device is still closed.
            try
            {
                device.StopCapture();
            }
            catch (PcapException)
            { }
            device.Close();
        }

        /// <summary>
        /// Frame layout: destination MAC, source MAC, length high byte, length low byte, datagram.
        /// For example, an 8-byte datagram gives a 22-byte frame with length bytes 0x00 0x08, and a
        /// 300-byte datagram gives length bytes 0x01 0x2C.
        /// </summary>
        public void SendPacket(byte[] datagram)
        {
            //only handles TALMELOR packets
            List<byte> newPacket = new List<byte>();

            // write Talmelor Packet//
            newPacket.AddRange(destinationMacAddr.GetAddressBytes());
            newPacket.AddRange(sourceMacAddr.GetAddressBytes());
            int length = datagram.Length;

            newPacket.AddRange(new byte[] { (byte)(length / 256), (byte)(length % 256) });
            newPacket.AddRange(datagram);

            device.SendPacket(newPacket.ToArray());
            // The event reports only the datagram, not the whole frame.
            OnPacketSent(new PacketEventArgs(sourceMacAddr, destinationMacAddr, datagram));
        }

        /// <summary>
        /// Runs on the capture thread for every frame the adapter sees, so everything that does not
        /// match the address pair has to be dropped here.
        /// </summary>
        void device_OnPacketArrival(object sender, PacketCapture e)
        {
            byte[] packet = e.GetPacket().Data;

            // Frames too short to hold both MAC addresses and the length field are ignored
            if (packet == null || packet.Length < 14)
            {
                return;
            }

            byte[] destMac = new byte[6];
            byte[] srcMac = new byte[6];

            // The first six bytes are the frame's destination field and the next six its source
            // field; the local names are the other way round.
            Buffer.BlockCopy(packet, 0, srcMac, 0, 6);
            Buffer.BlockCopy(packet, 6, destMac, 0, 6);

            bool sourceVerified = destMac.SequenceEqual(destinationMacAddr.GetAddressBytes());
            bool destVerified = srcMac.SequenceEqual(sourceMacAddr.GetAddressBytes());

            if (sourceVerified && destVerified)
            {
                // Create packet array
                int payloadLength = ((packet[12] << 8) | packet[13]) - 6;

                // Ignore frames whose length field does not fit the captured data
                if (payloadLength < 0 || payloadLength > packet.Length - ethernetHeaderLength)
                {
                    return;
                }

                byte[] packetArray = new byte[payloadLength];
                Buffer.BlockCopy(packet, ethernetHeaderLength, packetArray, 0, packetArray.Length);

                // Protect packetBuffer by locking it   
                lock (packetBuffer)
                {
                    // Add the new packet to the buffer
                    packetBuffer.Add(packetArray);

                    // if enough packets have arrived, signal the waiting caller
                    if (packetBuffer.Count >= expectedPacketCount)
                    {
                        // The event auto-resets, so later arrivals set it again; a waiter wakes
                        // once, however many frames are queued.
                        waitForPackets.Set();
                    }
                }

                // Raise the packet received event
                OnPacketReceived(new PacketEventArgs(destinationMacAddr, sourceMacAddr, packet));
            }
        }


        /// <summary>
        /// Sends one datagram and returns the first reply. Replies that arrive after the first stay
        /// queued for ReceivePacket.
        /// </summary>
        public CommResult SendCommand(byte[] datagram, int timeoutPeriod, out byte[] receivedMessage)
        {
            CommResult result = CommResult.Failed;
            lock (_functionLock)
            {
                receivedMessage = null;

                lock (packetBuffer)
                {
                    // Drop stale replies so an earlier frame is not taken as the answer to this
                    // command.
                    packetBuffer.Clear();
                }

                expectedPacketCount = 1;
                // Reset before sending: a reply that arrives between SendPacket and WaitOne still
                // leaves the event set, and an earlier set is cleared.
                waitForPackets.Reset();

                try
                {
                    SendPacket(datagram);
                }
                catch (PcapException)
                {
                    // An adapter taken down or removed sends nothing, so no reply can come
                    errors++;
                    return CommResult.Failed;
                }

                // After a timeout the buffer is still checked below; a reply that arrived just as
                // the wait ended turns the result back into Success.
                if (!waitForPackets.WaitOne(timeoutPeriod))
                {
                    result = CommResult.Timeout;
                }

                // Protect the packetBuffer collection
                lock (packetBuffer)
                {
                    // If the buffer is not empty
                    if (packetBuffer.Count > 0)
                    {
                        receivedMessage = packetBuffer[0];
                        result = CommResult.Success;
                        packetBuffer.RemoveAt(0);
                    }
                }

                if (result != CommResult.Success)
                {
                    errors++;
                }
            }

            // Return the result
            return result;
        }


        /// <summary>
        /// Does not clear the buffer: a queued payload is returned at once, without waiting. The
        /// result is Failed only when the event was signalled but the buffer is still empty.
        /// </summary>
        public CommResult ReceivePacket(int timeoutPeriod, out byte[] receivedPacket)
        {
            CommResult result = CommResult.Failed;
            lock (_functionLock)
            {
                receivedPacket = null;

                int packetsInBuffer = 0;
                bool timeout = false;

                lock (packetBuffer)
                {
                    packetsInBuffer = packetBuffer.Count;

                    if (packetsInBuffer == 0)
                    {
                        // The count is read and the event reset under the buffer lock, so the
                        // capture thread cannot add a packet and set the event in between.
                        expectedPacketCount = 1;
                        waitForPackets.Reset();
                    }
                }

                if (packetsInBuffer == 0)
                {

                    // Wait for the buffer to fill
                    timeout = !waitForPackets.WaitOne(timeoutPeriod);

                    // Check for packets
                    lock (packetBuffer)
                    {
                        packetsInBuffer = packetBuffer.Count;
                    }
                }

                // If we have a packet, return it, otherwise wait for a time, then time out.
                if (packetsInBuffer > 0)
                {
                    lock (packetBuffer)
                    {
                        receivedPacket = packetBuffer[0];
                        packetBuffer.RemoveAt(0);
                    }

                    result = CommResult.Success;
                }
                else if (timeout)
                {
                    result = CommResult.Timeout;
                }
            }

            // return the result
            return result;
        }

        /// <summary>
        /// Waits for `expected` payloads. For example, with expected = 3 and one queued, it waits;
        /// if only two in all are there at the timeout, both are returned with Timeout. If it is
        /// woken with fewer than three, they are returned with Success. Any payloads beyond
        /// `expected` stay queued, and expected = 0 returns an empty list with Success without
        /// waiting.
        /// </summary>
        public CommResult ReceivePackets(int expected, int timeoutPeriod, out List<byte[]> receivedPackets)
        {
            CommResult result = CommResult.Failed;
            lock (_functionLock)
            {
                receivedPackets = new List<byte[]>();

                int packetsInBuffer = 0;
                bool timeout = false;

                lock (packetBuffer)
                {
                    packetsInBuffer = packetBuffer.Count;

                    if (packetsInBuffer < expected)
                    {
                        expectedPacketCount = expected;
                        waitForPackets.Reset();
                    }
                }

                if (packetsInBuffer < expected)
                {

                    // Wait for the buffer to fill
                    timeout = !waitForPackets.WaitOne(timeoutPeriod);

                    // Check for packets
                    lock (packetBuffer)
                    {
                        packetsInBuffer = packetBuffer.Count;
                    }
                }

                // If we have enough packets, return it, otherwise either return whatever was there, or wait for a time, then time out.
                if (packetsInBuffer >= expected)
                {
                    lock (packetBuffer)
                    {
                        receivedPackets = packetBuffer.GetRange(0, expected);
                        packetBuffer.RemoveRange(0, expected);
                    }

                    result = CommResult.Success;
                }
                else if (packetsInBuffer > 0)
                {
                    lock (packetBuffer)
                    {
                        receivedPackets = packetBuffer.GetRange(0, packetsInBuffer);
                        packetBuffer.RemoveRange(0, packetsInBuffer);
                    }

                    if (timeout)
                    {
                        result = CommResult.Timeout;
                    }
                    else
                    {
                        result = CommResult.Success;
                    }
                }
                else if (timeout)
                {
                    result = CommResult.Timeout;
                }
            }

            // return the result
            return result;
        }

        /// <summary>
        /// Chooses one of two 8-byte query messages by LegacyVersionCommand and waits 100 ms for
        /// the reply. A failure is counted in Errors through SendCommand.
        /// </summary>
        public CommResult GetFirmwareVersion(out string firmwareVersion)
        {
            byte[] message;

            if (LegacyVersionCommand)
            {
                message = new byte[] { 0x4D, 0x45, 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00 };
            }
            else
            {
                message = new byte[] { 0x4D, 0x45, 0x53, 0x56, 0x00, 0x00, 0x00, 0x00 };
            }

            CommResult result = SendCommand(message, 100, out byte[] response);
            if (result == CommResult.Success)
            {
                // The version text is bytes 1 to 7 of the reply
                if (response.Length >= 8)
                {
                    firmwareVersion = Encoding.ASCII.GetString(response, 1, 7);
                }
                else
                {
                    // A reply shorter than 8 bytes cannot hold the version text, so it is reported
                    // apart from a timeout.
                    result = CommResult.InvalidResponse;
                    firmwareVersion = "";
                }
            }
            else
            {
                firmwareVersion = "";
            }

            // return the result
            return result;
        }

        #region IDisposable Members
        protected bool Disposed { get; private set; }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The managed path closes the capture device, even if it was never opened, and then the
        /// event. A finalizer call only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.Disposed)
            {
                if (disposing)
                {

                    if (waitForPackets != null)
                    {
                        // The capture thread sets this event: stop the capture first
                        Close();
                        waitForPackets.Close();
                        // Nulling the event makes a second Dispose(true) skip the Close.
                        waitForPackets = null;
                    }
                }
                Disposed = true;
            }
        }

        ~EthernetProtocolDevice()
        {
            Dispose(false);
        }
        #endregion
    }


}
