/*
 * Finds pipe profilers on the local network by UDP broadcast and keeps a list of those found.
 * SendDiscoveryMessage first calls OpenSockets, which binds a broadcast socket to each IPv4
 * address of the up Ethernet and wireless interfaces and starts a receive loop on it. It then
 * broadcasts a detect request from each socket. Each reply completes in EndReceive on another
 * thread, is parsed into a NetworkID and merged into DetectedIDs under a lock, which raises
 * DeviceConnected for new or returning devices. EndReceive then queues the next receive, and
 * BroadcastStaticIPConfig reuses the same sockets to send an address assignment to one serial
 * number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using ProfilerLib.Data;
using ProfilerLib.Device;
using MarineLib.Logger;
using System.Net.NetworkInformation;
using System.Threading;

namespace ProfilerLib.PipeProfiler
{
    public class PipeProfilerDiscovery
    {
        #region Events

        public event EventHandler<IDEventArgs> DeviceConnected;
        public event EventHandler<IDEventArgs> DeviceDisconnected;
        public event EventHandler<IDEventArgs> DeviceReconnected;

        #endregion // Events

        #region Event Invocation

        protected void OnDeviceConnected(IDEventArgs args)
        {
            DeviceConnected?.Invoke(this, args);
        }

        protected void OnDeviceDisconnected(IDEventArgs args)
        {
            DeviceDisconnected?.Invoke(this, args);
        }

        protected void OnDeviceReconnected(IDEventArgs args)
        {
            DeviceReconnected?.Invoke(this, args);
        }

        #endregion // Event Invocation

        #region Device Discovery

        /// <summary>
        /// These are the interfaces the current broadcastSockets were opened for. OpenSockets
        /// compares against this list to decide whether to rebuild them.
        /// </summary>
        protected List<NetworkInterface> connectedInterfaces = new List<NetworkInterface>();
        /// <summary>
        /// There is one socket per bound IPv4 address, and each has its own receive loop that runs
        /// while it is open.
        /// </summary>
        protected List<Socket> broadcastSockets = new List<Socket>();

        /// <summary>
        /// EndReceive only adds entries or marks existing ones connected again, always under lock
        /// (DetectedIDs); nothing here removes an entry.
        /// </summary>
        public List<NetworkID> DetectedIDs { get; } = new List<NetworkID>();

        /// <summary>
        /// The resetEvent only reaches receive operations started when OpenSockets rebuilds the
        /// sockets. If the interfaces are unchanged, the running receives keep their old event (or
        /// none), and replies will not set this one.
        /// </summary>
        public void SendDiscoveryMessage(ManualResetEventSlim resetEvent = null)
        {
            OpenSockets(resetEvent);
            BroadcastDetectMessage();
        }

        protected virtual void BroadcastDetectMessage()
        {
            byte[] msg = Encoding.ASCII.GetBytes("D");

            for (int i = 0; i < broadcastSockets.Count; i++)
            {
                try
                {
                    broadcastSockets[i].SendTo(msg, new IPEndPoint(IPAddress.Broadcast, 30303));
                }
                catch (ArgumentNullException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Rebuilds the sockets only when the set of up interfaces has changed. Nothing changes
        /// when the count is the same, every current interface matches a stored one by MAC address,
        /// and each match has the same unicast addresses; in that case the open sockets and their
        /// receive loops are kept.
        /// </summary>
        protected void OpenSockets(ManualResetEventSlim resetEvent = null)
        {
            bool reopenSockets = false;

            // Get the network interfaces currently connected

            List<NetworkInterface> currentConnectedInterfaces = new List<NetworkInterface>();

            NetworkInterface[] networkInterfaceList = NetworkInterface.GetAllNetworkInterfaces();

            for (int n = 0; n < networkInterfaceList.Length; n++)
            {
                string typeName = networkInterfaceList[n].NetworkInterfaceType.ToString();
                // Matching is by the enum name, so any type whose name contains Ethernet or
                // Wireless (such as Wireless80211) counts, while loopback and tunnel types are
                // skipped.
                if (typeName.Contains("Ethernet") || typeName.Contains("Wireless"))
                {
                    if (networkInterfaceList[n].OperationalStatus == OperationalStatus.Up)
                    {
                        currentConnectedInterfaces.Add(networkInterfaceList[n]);
                    }
                }
            }

            // Figure out if the list of current interfaces differs from the list of interfaces already connected

            if (connectedInterfaces.Count != currentConnectedInterfaces.Count)
            {
                // A different interface count is enough to rebuild, without comparing any
                // addresses.
                reopenSockets = true;
            }
            else
            {
                for (int c = 0; c < currentConnectedInterfaces.Count; c++)
                {
                    bool found = false;

                    // Each current interface is looked up among the stored ones by MAC address,
                    // and its unicast addresses are compared only when a match is found.
                    PhysicalAddress currentPhysicalAddress = currentConnectedInterfaces[c].GetPhysicalAddress();

                    for (int n = 0; n < connectedInterfaces.Count; n++)
                    {
                        PhysicalAddress connectedPhysicalAddress = connectedInterfaces[n].GetPhysicalAddress();

                        // Probably can get away with just comparing the physical addresses but to be safe compare the IP addresses too

                        if (currentPhysicalAddress.Equals(connectedPhysicalAddress))
                        {
                            found = true;

                            UnicastIPAddressInformationCollection currentInterfaceIPAddresses = currentConnectedInterfaces[c].GetIPProperties().UnicastAddresses;
                            UnicastIPAddressInformationCollection existingInterfaceIPAddresses = connectedInterfaces[n].GetIPProperties().UnicastAddresses;

                            // The address lists must have the same size, and every current address
                            // must appear among the stored ones. The break only leaves the inner
                            // loop, but the rebuild is already decided.
                            if (currentInterfaceIPAddresses.Count != existingInterfaceIPAddresses.Count)
                            {
                                reopenSockets = true;
                                break;
                            }

                            for (int i = 0; i < currentInterfaceIPAddresses.Count; i++)
                            {
                                bool ipAddressFound = false;

                                for (int j = 0; j < existingInterfaceIPAddresses.Count; j++)
                                {
                                    if (currentInterfaceIPAddresses[i].Address.Equals(existingInterfaceIPAddresses[j].Address))
                                    {
                                        ipAddressFound = true;
                                        break;
                                    }
                                }

                                if (!ipAddressFound)
                                {
                                    reopenSockets = true;
                                    break;
                                }
                            }
                        }
                    }

                    // A current interface whose MAC address is not among the stored ones means the
                    // interface set changed, so the check stops and the sockets are rebuilt.
                    if (!found)
                    {
                        reopenSockets = true;
                        break;
                    }
                }
            }

            if (reopenSockets)
            {
                // Close broadcast sockets

                if (broadcastSockets.Count > 0)
                {
                    // Closing a socket makes its pending receive fail inside EndReceive, which
                    // returns without queueing another receive, so each old loop stops.
                    for (int i = 0; i < broadcastSockets.Count; i++)
                    {
                        broadcastSockets[i].Close();
                    }

                    broadcastSockets.Clear();
                }

                // Create new broadcast sockets and start receive operations

                for (int n = 0; n < currentConnectedInterfaces.Count; n++)
                {
                    UnicastIPAddressInformationCollection ipCollection = currentConnectedInterfaces[n].GetIPProperties().UnicastAddresses;

                    for (int i = 0; i < ipCollection.Count; i++)
                    {
                        IPAddress ip = ipCollection[i].Address;

                        // Only IPV4 addresses are supported

                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Socket udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            // Broadcast has to be enabled on the socket, or SendTo to the
                            // broadcast address fails.
                            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                            bool bound = false;
                            // Binding to each address on the fixed port 5019 ties the socket to
                            // that interface, so its broadcast and the replies go through it.
                            // LocalEndPoint later tells which local address a device answered on.
                            // If the bind fails, for example because the port is already in use,
                            // that address gets no socket.
                            try
                            {
                                // Let's choose to open the ports on port 5019
                                udpSocket.Bind(new IPEndPoint(ip, 5019));

                                bound = true;
                            }
                            catch (ArgumentNullException) { }
                            catch (SocketException) { }
                            catch (ObjectDisposedException) { }
                            catch (System.Security.SecurityException) { }

                            // Only bound sockets are kept and start receiving, and the resetEvent
                            // travels with this first receive.
                            if (bound)
                            {
                                broadcastSockets.Add(udpSocket);

                                BeginReceive(udpSocket, resetEvent);
                            }
                        }
                    }
                }

                connectedInterfaces.Clear();
                // The list is replaced, not merged, so the next call compares against exactly the
                // interfaces the sockets were opened for.
                connectedInterfaces = currentConnectedInterfaces;
            }
        }

        /// <summary>
        /// Bundles the socket, a receive buffer and the optional event into a SocketDiscoverObject
        /// passed as the async state, so EndReceive can reach all three. If starting the receive
        /// fails, the error is swallowed and the loop for that socket ends.
        /// </summary>
        protected void BeginReceive(Socket udpSocket, ManualResetEventSlim resetEvent = null)
        {
            SocketDiscoverObject socketObject = new SocketDiscoverObject() { AcceptSocket = udpSocket, ResetEvent = resetEvent };

            try
            {
                udpSocket.BeginReceive(socketObject.Buffer, 0, socketObject.Buffer.Length, SocketFlags.None, EndReceive, socketObject);
            }
            catch (ArgumentNullException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (ArgumentOutOfRangeException) { }
        }

        /// <summary>
        /// Completes one receive, parses the reply, updates DetectedIDs and then queues the next
        /// receive on the same socket. Any failure while ending the receive returns at once and
        /// ends that socket's loop, which is how closed sockets stop.
        /// </summary>
        protected void EndReceive(IAsyncResult ar)
        {
            SocketDiscoverObject socketObject = (SocketDiscoverObject)ar.AsyncState;

            int bytesReceived = 0;

            try
            {
                var s = socketObject.AcceptSocket;

                if (s != null)
                {
                    bytesReceived = s.EndReceive(ar);
                }
            }
            catch (SocketException) { return; }
            catch (NullReferenceException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (ArgumentException) { return; }

            // Replies of 92 bytes or fewer are not parsed, but the receive loop still continues
            // below.
            if (bytesReceived > 92)
            {
                string data = Encoding.ASCII.GetString(socketObject.Buffer, 0, bytesReceived);

                bool ok = true;
                NetworkID networkID = null;

                // A reply is read as lines split on carriage returns and words split on spaces,
                // and the third word of lines one, three and four is used. A reply without this
                // text leaves networkID null, so it is neither added nor matched.
                if (data.Contains("ETHERNET 1512"))
                {
                    // This could be one of ours
                    // Split the data frame now and check

                    string[] lines = data.Split('\r');

                    // First line: serial number is the third word

                    ushort serialNumber = 0;

                    try
                    {
                        string[] firstLine = lines[0].Split(' ');

                        if (firstLine.Length >= 3)
                        {
                            // Convert.ToUInt16 throws OverflowException for values above 65535 and
                            // FormatException for non-digits, and both mark the reply as bad.
                            serialNumber = Convert.ToUInt16(firstLine[2]);
                        }
                        else
                        {
                            ok = false;
                        }
                    }
                    catch (FormatException)
                    {
                        ok = false;

                        Logger.Instance.WriteLine("Bad Serial Number " + lines[0]);
                    }
                    catch (OverflowException)
                    {
                        ok = false;

                        Logger.Instance.WriteLine("Bad Serial Number " + lines[0]);
                    }

                    // Third line: MAC address is the third word

                    PhysicalAddress macAddress = null;

                    try
                    {
                        // A missing third line gives an empty word array, which sets ok to false
                        // instead of throwing.
                        string[] thirdLine = lines.Length > 2 ? lines[2].Split(' ') : new string[0];

                        if (thirdLine.Length > 2)
                        {
                            macAddress = PhysicalAddress.Parse(thirdLine[2]);
                        }
                        else
                        {
                            ok = false;
                        }
                    }
                    catch (FormatException)
                    {
                        ok = false;

                        Logger.Instance.WriteLine("Bad MACAddress " + lines[2]);
                    }

                    // Fourth line: IP address is the third word

                    IPAddress ipAddress = null;

                    try
                    {
                        string[] fourthLine = lines.Length > 3 ? lines[3].Split(' ') : new string[0];

                        if (fourthLine.Length > 2)
                        {
                            // Manually parse the IP Address to allow for leading zero's

                            string[] ipaddressSplit = fourthLine[2].Split('.');

                            // Only the first four dot-separated parts are read, and any further
                            // parts are ignored.
                            if (ipaddressSplit.Length >= 4)
                            {
                                byte[] ipaddressBytes = new byte[4];

                                for (int i = 0; i < 4; i++)
                                {
                                    try
                                    {
                                        // An octet that fails to parse or is above 255 stays 0
                                        // instead of rejecting the reply, so 1.2.x.4 becomes
                                        // 1.2.0.4.
                                        ipaddressBytes[i] = Convert.ToByte(ipaddressSplit[i]);
                                    }
                                    catch (FormatException) { }
                                    catch (OverflowException) { }
                                }

                                ipAddress = new IPAddress(ipaddressBytes);
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        ok = false;

                        Logger.Instance.WriteLine("Bad IPAddress " + lines[3]);
                    }

                    if (ok)
                    {
                        // Make a network id object and see if it's in the list

                        IPEndPoint localAddress = (IPEndPoint)socketObject.AcceptSocket.LocalEndPoint;

                        // The local address of the receiving socket is stored with the device,
                        // tying it to the interface it answered on.
                        networkID = new NetworkID(serialNumber, macAddress, ipAddress, localAddress.Address, DeviceType.PipeProfiler);
                    }
                }

                // This starts true only for a parsed reply, and is set to false below if the ID is
                // already listed.
                bool connected = networkID != null;

                // Replies to several sockets complete on different threads at once, so the list is
                // searched and changed under its own lock.
                lock (DetectedIDs)
                {
                    for (int n = 0; n < DetectedIDs.Count; n++)
                    {
                        // For an existing entry, the poll time is refreshed; if the entry was
                        // marked disconnected, it is marked connected and DeviceConnected is
                        // raised again. An entry that is already connected raises nothing.
                        if (networkID != null && networkID.Equals(DetectedIDs[n]))
                        {
                            connected = false;

                            DetectedIDs[n].UpdatePollTime();

                            if (!DetectedIDs[n].Connected)
                            {
                                DetectedIDs[n].Connected = true;

                                // Device is reconnected - invoke the connected event

                                OnDeviceConnected(new IDEventArgs(DetectedIDs[n]));
                            }

                            break;
                        }
                    }

                    // Only IDs not yet in the list are added, so repeated replies from one device
                    // do not duplicate it. The event is raised inside the lock on the receiving
                    // thread, so handlers run while the list is held.
                    if (connected)
                    {
                        // Not a reconnection - add to the list of devices and invoke the event to let the world know we found a new one

                        DetectedIDs.Add(networkID);

                        OnDeviceConnected(new IDEventArgs(networkID));
                    }
                }

                // The event is set for any reply over 92 bytes, even one that did not parse. The
                // next receive is started without the event, so only the first such reply on a
                // socket can set it.
                socketObject.ResetEvent?.Set();
            }

            // Wait for another message

            BeginReceive(socketObject.AcceptSocket);
        }

        /// <summary>
        /// Calls OpenSockets first so that sockets exist, then broadcasts the assignment from every
        /// socket. The target device is chosen by the serial number in the text, not by the
        /// destination address.
        /// </summary>
        public void BroadcastStaticIPConfig(ushort serialNumber, IPAddress staticIP)
        {
            OpenSockets();

            for (int i = 0; i < broadcastSockets.Count; i++)
            {
                // For serial number 12, the text is Set1512IP12, then a space, the address in
                // dotted form and a terminating null byte.
                string msg = "Set1512IP" + serialNumber + " " + staticIP + '\0';

                byte[] buffer = Encoding.ASCII.GetBytes(msg);

                try
                {
                    // A log line is written for each socket the send succeeds on, so one call can
                    // log several times.
                    broadcastSockets[i].SendTo(buffer, new IPEndPoint(IPAddress.Broadcast, 30303));

                    Logger.Instance.WriteLine("Configure Static IP (" + staticIP + ") sent to serial number " + serialNumber);
                }
                catch (ArgumentNullException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        #endregion // Device Discovery
    }
}
