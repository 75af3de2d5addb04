/*
 * Talks to one unit over a single UDP socket bound to an ephemeral local port. A self-renewing
 * asynchronous receive copies each datagram into a FIFO queue, wakes any waiters and raises
 * IOReport. SendCommand clears the queue, sends, and treats the first datagram that arrives as the
 * reply. ReceivePackets waits on the queue's monitor until enough datagrams are queued or the
 * timeout passes. _functionLock serializes callers, while the packetBuffer lock guards the queue
 * shared with the receive callback. Close nulls the socket so the receive loop stops re-arming,
 * and ScanForDevice reopens it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalmeLor
{
    /// <summary>
    /// Carries "ME" commands and replies to a unit over UDP, one command or reply per datagram.
    /// The unit listens on port 12345; this host binds an ephemeral port.
    /// </summary>
    public class UDPDevice : ICommDevice
    {
        const int devicePort = 12345;

        // Room for bursts of imaging datagrams that arrive faster than they are read.
        const int receiveBufferSize = 4000000;

        /// <summary>
        /// Fixed at construction and used for every send. Received datagrams are queued whatever
        /// their sender.
        /// </summary>
        IPEndPoint remoteEndPoint;
        Socket socket;
        /// <summary>
        /// Set to true only by a successful ScanForDevice and to false only by Close.
        /// </summary>
        bool deviceConnected;

        /// <summary>
        /// SendCommand holds this lock across the send and the wait, and ReceivePackets takes it
        /// again on the same thread, since Monitor locks are reentrant. Exchanges from different
        /// callers therefore never interleave.
        /// </summary>
        private object _functionLock = new object();

        /// <summary>
        /// The oldest datagram is at index 0. The list also serves as the monitor for Wait and
        /// PulseAll.
        /// </summary>
        List<byte[]> packetBuffer = new List<byte[]>();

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

        public bool DeviceConnected
        {
            get
            {
                return deviceConnected;
            }
        }

        public string Identifier { get; set; }

        public UDPDevice(IPAddress deviceAddress)
        {
            // With the default single space, ScanForDevice accepts only a version text containing
            // a space, unless Identifier is set to an empty string, which the code accepts for any
            // version.
            Identifier = " ";
            remoteEndPoint = new IPEndPoint(deviceAddress, devicePort);
            // The socket is opened and receiving from construction, before any ScanForDevice.
            Open();
        }

        void Open()
        {
            // Does nothing while a socket exists. After Close it creates a fresh one.
            if (socket == null)
            {
                Socket newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                newSocket.ReceiveBufferSize = receiveBufferSize;
                // Port 0 lets the operating system choose the local port, and the unit's replies
                // arrive on that port.
                newSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                // socket is assigned before the receive starts, so the callback's check against
                // socket succeeds for the first datagram.
                socket = newSocket;
                BeginReceive(new IOPacket(newSocket));
            }
        }

        void BeginReceive(IOPacket ioPacket)
        {
            // A placeholder that the API requires. The real sender is read in the callback.
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                ioPacket.Socket.BeginReceiveFrom(ioPacket.ReceiveBuffer, 0, ioPacket.ReceiveBuffer.Length, SocketFlags.None, ref sender, new AsyncCallback(ReceiveCallback), ioPacket);
            }
            catch (ObjectDisposedException)
            { }
        }

        void ReceiveCallback(IAsyncResult result)
        {
            IOPacket ioPacket = (IOPacket)result.AsyncState;
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // A SocketException here loses that datagram, but the code below still starts the
                // next receive.
                int length = ioPacket.Socket.EndReceiveFrom(result, ref sender);
                // The datagram is copied out because the same receive buffer is reused by the next
                // receive.
                byte[] datagram = new byte[length];
                Buffer.BlockCopy(ioPacket.ReceiveBuffer, 0, datagram, 0, length);

                lock (packetBuffer)
                {
                    packetBuffer.Add(datagram);
                    // PulseAll wakes every waiting ReceivePackets call so that each can recount
                    // the queue.
                    Monitor.PulseAll(packetBuffer);
                }

                // Raised on the callback thread after queueing and outside the lock, so handlers
                // cannot block waiters.
                OnIOReport(new IOReportEventArgs(IOType.Input, PortType.UDP, sender.ToString(), datagram));
            }
            catch (SocketException)
            { }
            catch (ObjectDisposedException)
            {
                // The socket has been closed, so the loop stops without re-arming.
                return;
            }

            // Only one receive is pending at a time, so datagrams are queued in arrival order
            if (ioPacket.Socket == socket)
            {
                BeginReceive(ioPacket);
            }
        }

        bool SendDatagram(byte[] datagram)
        {
            // A local copy, so a concurrent Close that nulls the field cannot cause a
            // NullReferenceException. A socket closed meanwhile throws ObjectDisposedException and
            // the method returns false.
            Socket activeSocket = socket;
            if (activeSocket == null)
            {
                return false;
            }

            try
            {
                activeSocket.SendTo(datagram, remoteEndPoint);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }

            // Output is reported only after SendTo succeeds.
            OnIOReport(new IOReportEventArgs(IOType.Output, PortType.UDP, remoteEndPoint.ToString(), datagram));
            return true;
        }

        #region ICommDevice Members
        /// <summary>
        /// socket is nulled before it is closed, so the pending receive callback does not start
        /// another receive. Queued datagrams are left in the buffer.
        /// </summary>
        public void Close()
        {
            deviceConnected = false;
            if (socket != null)
            {
                Socket oldSocket = socket;
                socket = null;
                oldSocket.Close();
            }
        }

        /// <summary>
        /// Runs synchronously: one version request with a 100 ms timeout, and DeviceFound is raised
        /// on the caller's thread. A failed scan leaves deviceConnected as it was.
        /// </summary>
        public void ScanForDevice()
        {
            Open();
            string version;
            if (GetFirmwareVersion(out version) == CommResult.Success)
            {
                if ((Identifier == "") || version.Contains(Identifier))
                {
                    deviceConnected = true;
                    OnDeviceFound();
                }
            }
        }

        public CommResult GetFirmwareVersion(out string firmwareVersion)
        {
            // An 8-byte version request.
            byte[] message = new byte[] { 0x4D, 0x45, 0x53, 0x56, 0x00, 0x00, 0x00, 0x00 };

            CommResult result = SendCommand(message, 100, out byte[] response);
            firmwareVersion = "";
            if (result == CommResult.Success)
            {
                // The version text is bytes 1 to 7 of the reply
                if (response.Length >= 8)
                {
                    // Byte 0 and anything after byte 7 are ignored. From a 10-byte reply, bytes 1
                    // to 7 are used and bytes 0, 8 and 9 are not.
                    firmwareVersion = Encoding.ASCII.GetString(response, 1, 7);
                }
                else
                {
                    result = CommResult.InvalidResponse;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns Failed when there is no socket or the send fails, and Timeout when nothing
        /// arrives in time. receivedMessage is null in both cases. The reply is the first datagram
        /// from any sender.
        /// </summary>
        public CommResult SendCommand(byte[] datagram, int timeout, out byte[] receivedMessage)
        {
            lock (_functionLock)
            {
                // Drop whatever is queued, so the first datagram after the send is the reply
                lock (packetBuffer)
                {
                    packetBuffer.Clear();
                }

                if (!SendDatagram(datagram))
                {
                    receivedMessage = null;
                    return CommResult.Failed;
                }

                return ReceivePacket(timeout, out receivedMessage);
            }
        }

        /// <summary>
        /// Takes no lock, leaves the queue as it is, waits for no reply and discards the send
        /// result. It can therefore run while another caller is inside SendCommand.
        /// </summary>
        public void SendOverrideCommand(byte[] datagram)
        {
            SendDatagram(datagram);
        }

        /// <summary>
        /// receivedPacket is null on timeout.
        /// </summary>
        public CommResult ReceivePacket(int timeout, out byte[] receivedPacket)
        {
            CommResult result = ReceivePackets(1, timeout, out List<byte[]> receivedPackets);
            receivedPacket = (receivedPackets.Count > 0) ? receivedPackets[0] : null;
            return result;
        }

        /// <summary>
        /// Returns up to expected of the oldest datagrams and leaves any extra datagrams queued. On
        /// timeout it still returns what arrived. For example, expected 3 with 2 queued gives a
        /// list of 2 and Timeout. expected 0 returns Success at once with an empty list.
        /// </summary>
        public CommResult ReceivePackets(int expected, int timeout, out List<byte[]> receivedPackets)
        {
            lock (_functionLock)
            {
                Timer timer = new Timer();
                lock (packetBuffer)
                {
                    // Wait until enough datagrams are queued or the timeout has passed
                    while (packetBuffer.Count < expected)
                    {
                        double seconds;
                        timer.GetTimePeriod(out seconds);
                        // remaining is the timeout minus the elapsed seconds converted to
                        // milliseconds. A timeout of 100 with 0.03 s elapsed leaves 70 ms to wait.
                        int remaining = timeout - (int)(seconds * 1000);
                        // Wait releases the packetBuffer lock so that the callback can add
                        // datagrams. A pulse returns true and the loop recounts, while an expired
                        // wait returns false and ends the loop. _functionLock stays held during
                        // the wait, so other callers block until this returns.
                        if ((remaining <= 0) || !Monitor.Wait(packetBuffer, remaining))
                        {
                            break;
                        }
                    }

                    int count = Math.Min(expected, packetBuffer.Count);
                    receivedPackets = packetBuffer.GetRange(0, count);
                    packetBuffer.RemoveRange(0, count);
                }
            }

            // Success only when the full expected count was delivered.
            if (receivedPackets.Count == expected)
            {
                return CommResult.Success;
            }
            else
            {
                return CommResult.Timeout;
            }
        }
        #endregion
    }
}
