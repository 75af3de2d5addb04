/*
 * A TCP client that sends and receives objects as length-prefixed BinaryFormatter messages.
 * SendObject queues an object and signals the send thread, which drains the queue only while
 * Connected, stamps each object, frames it and begins an asynchronous write. Connect starts an
 * asynchronous connect, and OnConnected starts a chain of reads in which HandleDataReceive cuts
 * whole messages out of the byte stream and queues them. The receive thread deserializes the
 * queued payloads and raises ObjectReceived. All state changes go through ChangeState, which
 * raises ConnectionStateChanged and, when a live connection drops, Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MarineLib.Network
{
    public class Client
    {
        #region Public Events
        /// <summary>
        /// Raised on whichever thread changes the state: the caller of Connect or Disconnect, the
        /// connect callback, the send thread or the read callback.
        /// </summary>
        public event EventHandler<NetConnectionStateEventArgs> ConnectionStateChanged;
        protected virtual void OnConnectionStateChanged(NetConnectionStateEventArgs args)
        {
            // The handler is copied to a local so that a subscriber leaving between the null check
            // and the call cannot cause a NullReferenceException.
            EventHandler<NetConnectionStateEventArgs> handler = this.ConnectionStateChanged;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Raised only for a change from Connected to Disconnected, and always after
        /// ConnectionStateChanged.
        /// </summary>
        public event EventHandler Disconnected;
        protected virtual void OnDisconnected()
        {
            EventHandler handler = this.Disconnected;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised on the receive thread, once per message, in the order the messages arrived.
        /// </summary>
        public event EventHandler<NetObjectEventArgs> ObjectReceived;
        protected virtual void OnObjectReceived(NetObjectEventArgs args)
        {
            EventHandler<NetObjectEventArgs> handler = this.ObjectReceived;
            if (handler != null)
                handler(this, args);
        }
        #endregion

        #region Public Properties

        public ConnectionState State
        {
            get { return this.connectionState; }
        }

        public IPAddress IPAddress
        {
            set { this.ipAddress = value; }
            get { return this.ipAddress; }
        }

        public Int32 Port
        {
            set { this.port = value; }
            get { return this.port; }
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// Changed only through ChangeState. The send loop reads it to decide whether to keep
        /// draining the queue.
        /// </summary>
        protected ConnectionState connectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Connect reads ipAddress and port, so set them before calling it. The defaults are
        /// loopback, port 8000.
        /// </summary>
        protected IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
        protected Int32 port = 8000;

        private Thread receiveThread;
        private Thread sendThread;
        /// <summary>
        /// Set by SendObject and reset by the send thread before each drain.
        /// </summary>
        private ManualResetEvent sendDataReady = new ManualResetEvent(false);
        /// <summary>
        /// Shared by callers and the send thread. Every access that changes it holds a Monitor on
        /// the list itself.
        /// </summary>
        private List<PacketObject> sendList = new List<PacketObject>();
        #endregion

        #region Constructor

        /// <summary>
        /// Both threads start at once and loop forever. They are background threads, so they do not
        /// keep the process alive.
        /// </summary>
        public Client()
        {
            sendThread = new Thread(SendThread);
            sendThread.Name = "Client Send Thread";
            sendThread.IsBackground = true;
            sendThread.Priority = ThreadPriority.Normal;
            sendThread.Start();

            receiveThread = new Thread(ReceiveThread);
            receiveThread.IsBackground = true;
            receiveThread.Priority = ThreadPriority.Normal;
            receiveThread.Start();
        }
        #endregion

        #region Send

        /// <summary>
        /// Can be called in any state. An object queued while not Connected stays in the list until
        /// a later SendObject signals the thread while the connection is up, because the event has
        /// already been reset.
        /// </summary>
        public void SendObject(PacketObject ob)
        {
            Monitor.Enter(sendList);
            sendList.Add(ob);
            Monitor.Exit(sendList);

            sendDataReady.Set();
        }

        /// <summary>
        /// ar.AsyncState is the stream passed to BeginWrite. Ending the write here lets the next
        /// message be started without waiting for this one.
        /// </summary>
        private void HandleSend(IAsyncResult ar)
        {
            // Disconnect may close the stream while its last message is still being written.
            try
            {
                ((NetworkStream)ar.AsyncState).EndWrite(ar);
            }
            catch (System.IO.IOException)
            { }
            catch (ObjectDisposedException)
            { }
        }

        public void SendThread()
        {
            while (true)
            {
                // WaitOne without a timeout only returns once the event is set, so this test is
                // always true.
                if (sendDataReady.WaitOne())
                {
                    // Resetting before the drain means that a SendObject arriving during the drain
                    // sets the event again and is not missed.
                    sendDataReady.Reset();
                    // The loop stops when the list is empty or the state leaves Connected, leaving
                    // any remaining objects queued.
                    while (sendList.Count > 0 && this.connectionState == ConnectionState.Connected)
                    {
                        Monitor.Enter(sendList);
                        PacketObject ob = sendList[0];
                        // IDs come from a counter that only this thread touches, so they run 0, 1,
                        // 2 in send order. Both the ID and the time are assigned when the object
                        // is sent, not when it is queued.
                        ob.ID = packetIDCounter++;
                        ob.SentTime = DateTime.Now;
                        NetworkStream networkStream = null;

                        byte[] data = Serializer.Serialize(ob);
                        // The frame is a 4-byte length in BitConverter's machine byte order
                        // followed by the payload. For example, a 300-byte payload goes out as 304
                        // bytes, and on a little-endian machine the first four are 2C 01 00 00.
                        byte[] size = BitConverter.GetBytes(data.Length);
                        byte[] sendData = new byte[data.Length + size.Length];
                        Array.Copy(size, sendData, size.Length);
                        Array.Copy(data, 0, sendData, size.Length, data.Length);

                        sendList.RemoveAt(0);
                        Monitor.Exit(sendList);
                        try
                        {
                            // tcpClient is null after Disconnect (NullReferenceException) and
                            // throws InvalidOperationException when it is not connected. Both
                            // cases mark the client Disconnected, and the loop then ends.
                            networkStream = tcpClient.GetStream();
                        }
                        catch (NullReferenceException)
                        {
                            ChangeState(ConnectionState.Disconnected);
                        }
                        catch (System.InvalidOperationException)
                        {
                            ChangeState(ConnectionState.Disconnected);
                        }
                        if (networkStream != null)
                        {
                            Monitor.Enter(networkStream);
                            try
                            {
                                // BeginWrite returns before the bytes are written, and HandleSend
                                // completes it. Messages are begun in queue order.
                                networkStream.BeginWrite(sendData, 0, sendData.Length, HandleSend, networkStream);
                            }
                            catch (System.IO.IOException)
                            {
                                ChangeState(ConnectionState.Disconnected);
                            }
                            catch (ObjectDisposedException)
                            { }
                            Monitor.Exit(networkStream);
                        }
                    }
                }
            }
        }
        #endregion

        #region Receive

        /// <summary>
        /// Set by the read callback after it has queued at least one whole message.
        /// </summary>
        private ManualResetEvent receiveEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds raw payloads without their length prefix. A lock on the list itself guards it.
        /// </summary>
        List<Byte[]> receivedDataList = new List<Byte[]>();

        /// <summary>
        /// Deserializing here rather than in the read callback means that slow ObjectReceived
        /// handlers delay later messages but not the network reads.
        /// </summary>
        private void ReceiveThread()
        {
            while (true)
            {
                if (receiveEvent.WaitOne())
                {
                    // Reset before draining for the same reason as in the send loop.
                    receiveEvent.Reset();
                    while (receivedDataList.Count > 0)
                    {
                        // The read callback adds to the list meanwhile: take the first under its lock.
                        Monitor.Enter(receivedDataList);
                        byte[] data = receivedDataList[0];
                        receivedDataList.RemoveAt(0);
                        Monitor.Exit(receivedDataList);
                        // Deserialization runs outside the lock, so the read callback can keep
                        // adding payloads meanwhile.
                        object obj = Serializer.DeSerialize(data);
                        OnObjectReceived(new NetObjectEventArgs(obj));
                    }
                }
            }
        }

        /// <summary>
        /// Each call processes one completed read and starts exactly one new read, so only one read
        /// is ever pending. iOPacket.bytesRead counts the bytes carried over from the previous call
        /// plus the bytes just read. A message cut off at the end of the buffer is moved to the
        /// front of a new buffer, and the read continues after it.
        /// </summary>
        private void HandleDataReceive(IAsyncResult ar)
        {
            IOPacket iOPacket = (IOPacket)ar.AsyncState;
            int read = 0;

            try
            {
                read = iOPacket.networkStream.EndRead(ar);
                // bytesRead now covers both the leftover from the previous buffer and the new
                // bytes. Parsing always starts at index 0.
                iOPacket.bytesRead += read;
            }
            catch (ArgumentException)
            { }
            catch (System.IO.IOException)
            { }
            catch (ObjectDisposedException)
            { }

            IOPacket newPacket = new IOPacket();

            int count = 0;
            int readIndex = 0;
            // A read of 0 means the remote end closed. A failed EndRead also leaves read at 0, so
            // both end the chain.
            if (read > 0)
            {
                while (readIndex < iOPacket.bytesRead)
                {
                    // Fewer than 4 bytes left is a length cut short: the message is incomplete.
                    int recvDataSize = readIndex + 4 <= iOPacket.bytesRead ? BitConverter.ToInt32(iOPacket.receiveBuffer, readIndex) : 0;
                    readIndex += 4;

                    // The branch is taken only when the whole payload is already in the buffer. A
                    // zero length, a negative length or a short tail goes to the else branch.
                    if (recvDataSize > 0 && recvDataSize <= iOPacket.bytesRead - readIndex)
                    {
                        byte[] data = new byte[recvDataSize];
                        Array.Copy(iOPacket.receiveBuffer, readIndex, data, 0, recvDataSize);
                        Monitor.Enter(receivedDataList);
                        receivedDataList.Add(data);
                        Monitor.Exit(receivedDataList);
                        count++;
                    }
                    else
                    {
                        if (count > 0)
                            receiveEvent.Set();

                        // Example: the buffer holds one complete message of 4+100 bytes and 54
                        // bytes of a 4+200 message, so bytesRead is 158. After the first message
                        // readIndex is 104, then 108 once the second length has been read. 200
                        // exceeds 158−108, so bytesRemaining is 158−104 = 54, counted from that
                        // message's length prefix.
                        int bytesRemaining = iOPacket.bytesRead - (readIndex - 4);
                        // A 100000-byte message gets a 100004-byte buffer. Smaller messages get
                        // the usual 64 kB.
                        newPacket.receiveBuffer = new byte[Math.Max(ReceiveBufferSize, recvDataSize + 4)]; // room for the whole message
                        Array.Copy(iOPacket.receiveBuffer, readIndex - 4, newPacket.receiveBuffer, 0, bytesRemaining);
                        newPacket.bytesRead = bytesRemaining;
                        newPacket.networkStream = iOPacket.networkStream;
                        try
                        {
                            // The read fills the buffer after the carried-over bytes, so the next
                            // call sees one contiguous stream.
                            newPacket.networkStream.BeginRead(newPacket.receiveBuffer, bytesRemaining, newPacket.receiveBuffer.Length - bytesRemaining, HandleDataReceive, newPacket);
                        }
                        catch (System.IO.IOException)
                        {
                            Disconnect();
                        }
                        catch (ObjectDisposedException)
                        { }
                        // Returning here stops the code below from starting a second read.
                        return;
                    }
                    // Skips past the payload to the next length prefix.
                    readIndex += recvDataSize;
                }
            }
            else
            {
                // Nothing read or the read failed: the server closed the connection (or Disconnect closed it).
                if (active)
                    Disconnect();
                // active is false once Disconnect has begun, so the failing read that follows a
                // local close does not call Disconnect again.
                return;
            }

            if (count > 0)
                receiveEvent.Set();

            // Every byte has been consumed, so the next read starts at offset 0 in a fresh buffer.
            newPacket.receiveBuffer = new byte[ReceiveBufferSize];
            newPacket.networkStream = iOPacket.networkStream;

            try
            {
                newPacket.networkStream.BeginRead(newPacket.receiveBuffer, 0, ReceiveBufferSize, HandleDataReceive, newPacket);
            }
            catch (System.IO.IOException)
            {
                Disconnect();
            }
            catch (ObjectDisposedException)
            { }
        }
        #endregion

        #region Connections

        /// <summary>
        /// Null until Connect and set back to null by Disconnect. The send thread reads it without
        /// a lock.
        /// </summary>
        protected TcpClient tcpClient = null;
        private ulong packetIDCounter = 0;
        private const int ReceiveBufferSize = 65536; // 64kB

        /// <summary>
        /// Acts only from Disconnected, so calls while Connecting or Connected do nothing. It
        /// returns before the connection completes, and the outcome arrives through
        /// ConnectionStateChanged. Each attempt creates a new TcpClient.
        /// </summary>
        public void Connect()
        {
            if (connectionState == ConnectionState.Disconnected)
            {
                try
                {
                    ChangeState(ConnectionState.Connecting);
                    tcpClient = new TcpClient();
                    // NoDelay disables Nagle's algorithm, so small messages are sent immediately
                    // instead of being batched.
                    tcpClient.NoDelay = true;
                    tcpClient.BeginConnect(ipAddress, port, new AsyncCallback(OnConnected), null);
                }
                catch (ArgumentOutOfRangeException)
                {
                    ChangeState(ConnectionState.Disconnected);
                }
                catch (SocketException)
                {
                    ChangeState(ConnectionState.Disconnected);
                }
            }
        }

        private bool active = false;

        /// <summary>
        /// Runs on a callback thread. The state becomes Connected before the first read is started,
        /// and active is set so that a later remote close calls Disconnect.
        /// </summary>
        private void OnConnected(IAsyncResult result)
        {
            try
            {
                // A refused or failed connect throws SocketException here and returns the state to
                // Disconnected. The other caught exceptions leave the state as it is.
                tcpClient.EndConnect(result);
                ChangeState(ConnectionState.Connected);

                active = true;
                NetworkStream networkStream = tcpClient.GetStream();
                IOPacket iOPacket = new IOPacket();

                iOPacket.receiveBuffer = new byte[ReceiveBufferSize];
                iOPacket.networkStream = networkStream;
                networkStream.BeginRead(iOPacket.receiveBuffer, 0, ReceiveBufferSize, HandleDataReceive, iOPacket);
            }
            catch (SocketException)
            {
                ChangeState(ConnectionState.Disconnected);
            }
            catch (NullReferenceException)
            { }
            catch (ArgumentException)
            { }
            catch (System.InvalidOperationException)
            { }
        }

        /// <summary>
        /// active is cleared first, so the read that fails after Close does not re-enter
        /// Disconnect. The final state change to Disconnected also stops the send loop from
        /// draining further.
        /// </summary>
        public void Disconnect()
        {
            if (tcpClient != null)
            {
                try
                {
                    this.active = false;
                    SendObject(new ControlMessage(NetControl.Disconnect));
                    tcpClient.Close();
                    tcpClient = null;
                    ChangeState(ConnectionState.Disconnected);
                }
                catch (System.IO.IOException)
                {
                    tcpClient.Close();
                    tcpClient = null;
                    ChangeState(ConnectionState.Disconnected);
                }
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged. For example, Connecting to Disconnected (a
        /// refused connect) raises only ConnectionStateChanged, while Connected to Disconnected
        /// raises it and then Disconnected.
        /// </summary>
        protected void ChangeState(ConnectionState state)
        {
            if (connectionState != state)
            {
                bool disconnected = false;
                if (connectionState == ConnectionState.Connected && state == ConnectionState.Disconnected)
                    disconnected = true;
                connectionState = state;
                OnConnectionStateChanged(new NetConnectionStateEventArgs(connectionState));
                if (disconnected)
                {
                    OnDisconnected();
                }
            }
        }
        #endregion
    }
}
