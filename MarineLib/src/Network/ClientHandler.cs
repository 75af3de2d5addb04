using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace MarineLib.Network
{
    public class ClientHandler
    {
        private const int ReceiveBufferSize = 1024 * 64;


        protected ulong id;
        protected ulong packetIDCounter = 0;
        public ulong ID {
            get { return id; }
        }

        protected TcpClient tcpClient;

        private bool active = false;


        private Thread receiveThread;

        private ManualResetEvent receiveEvent = new ManualResetEvent(false);
        private List<Byte[]> receivedDataList = new List<byte[]>();

        private Thread sendThread;
        private ManualResetEvent sendEvent = new ManualResetEvent(false);
        private List<PacketObject> sendList = new List<PacketObject>();


		// Events
		public event EventHandler ConnectionClosed;
		public event EventHandler<NetObjectEventArgs> ObjectReceived;
        
        protected virtual void OnConnectionClosed()
        {
            EventHandler handler = ConnectionClosed;
            if (handler != null) {
				handler(this, EventArgs.Empty);
            }

        }

        protected virtual void OnObjectReceived(NetObjectEventArgs args)
        {
            EventHandler<NetObjectEventArgs> handler = ObjectReceived;
            if (handler != null) {
                handler(this, args);
            }
        }



		// Constructor
		public ClientHandler(TcpClient tcpClient, ulong id) {
            this.id = id;
			this.tcpClient = tcpClient;

		}

		public void Start() {

			// send thread
			sendThread = new Thread(new ThreadStart(SendThread));
            sendThread.Name = "ClientHandler (id " + id.ToString() + ") Send Thread";
			sendThread.IsBackground = true; // causes thread to terminate when application ends
			sendThread.Priority = ThreadPriority.Normal;
			sendThread.Start();

			// receive thread
			receiveThread = new Thread(new ThreadStart(ReceiveThread));
            receiveThread.Name = "ClientHandler (id " + id.ToString() + ") Receive Thread";
            receiveThread.IsBackground = true; // causes thread to terminate when application ends
			receiveThread.Priority = ThreadPriority.Normal;
			receiveThread.Start();

			// Receive data
			NetworkStream netStream = tcpClient.GetStream();
			IOPacket ioPacket = new IOPacket();
			ioPacket.receiveBuffer = new Byte[ReceiveBufferSize];
			ioPacket.networkStream = netStream;
			netStream.BeginRead(ioPacket.receiveBuffer, 0, ReceiveBufferSize, HandleDataReceive, ioPacket);
		}






		// SEND Methods

		/// <summary>
		/// Send object to server/client.
		/// </summary>
		/// <param name="ob">Object to be sent</param>
		public void SendObject(PacketObject ob) {

			// add object to the sendlist, set the event
			Monitor.Enter(sendList);
			sendList.Add(ob);
			Monitor.Exit(sendList);

			sendEvent.Set();

		}

		/// <summary>
		/// Send thread
		/// </summary>
		private void SendThread() {
			bool loop = true;
			while (loop)
			 {

				// wait for sending event to start
				if (sendEvent.WaitOne()) {
					sendEvent.Reset(); // reset event

					// while there is data to send, send it
					while (sendList.Count > 0) {
						Monitor.Enter(sendList);
						PacketObject NObj = sendList[0];
                        NObj.ID = packetIDCounter++;
						NObj.SentTime = DateTime.Now;

                        NetworkStream netStream = null;
						byte[] bytes = Serializer.Serialize(NObj);

						// Preappend the length of the array
						byte[] lenBytes = BitConverter.GetBytes(bytes.Length);
						byte[] final = new byte[bytes.Length + lenBytes.Length];
						System.Array.Copy(lenBytes, final, lenBytes.Length);
						System.Array.Copy(bytes, 0, final, lenBytes.Length, bytes.Length);

						sendList.RemoveAt(0);
						Monitor.Exit(sendList);

						// Send object over network stream
                        try {
                            netStream = tcpClient.GetStream();
                        }
                        catch (NullReferenceException) {
                            OnConnectionClosed();
                        }
                        catch (InvalidOperationException) {
                            OnConnectionClosed();
                        }
                        ;
                        if (netStream != null) {
                            Monitor.Enter(netStream);
                            try {
                                netStream.BeginWrite(final, 0, final.Length, HandleSend, netStream);
                            }
                            catch (System.IO.IOException) {
                                OnConnectionClosed();
                            }
                            catch (System.ObjectDisposedException) {
                            }

                            Monitor.Exit(netStream);
                        }
					}
				}
			}
        }

		/// <summary>
		/// Completes an asynchronous write.
		/// </summary>
		/// <param name="ar"></param>
		private void HandleSend(IAsyncResult ar) {
			NetworkStream netStream = (NetworkStream)ar.AsyncState;
			// Stop or a dropped connection may close the stream while a message is still being written.
			try {
				netStream.EndWrite(ar);
			}
			catch (System.IO.IOException) {
			}
			catch (System.ObjectDisposedException) {
			}
		}






		// Receive

		private void HandleDataReceive(IAsyncResult ar) {
			IOPacket ioPacket = (IOPacket)ar.AsyncState;
			int read = 0;

			try {
				read = ioPacket.networkStream.EndRead(ar);
				ioPacket.bytesRead += read;
			}
            catch (ArgumentException) {
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }


            IOPacket ioPacket2 = new IOPacket();

			int dataCounter = 0;
			int index = 0;

			if (read > 0) {
				while (index < ioPacket.bytesRead) {

					// get length (fewer than 4 bytes left: the length is cut short, so the data is incomplete)
					int len = index + 4 <= ioPacket.bytesRead ? BitConverter.ToInt32(ioPacket.receiveBuffer, index) : 0;
					index += 4;

					// Must be data packet
					if (len > 0 && len <= (ioPacket.bytesRead - index)) {
						// Length must be in bounds

						byte[] temp = new byte[len];

						System.Array.Copy(ioPacket.receiveBuffer, index, temp, 0, len);
						// Add array to class
						Monitor.Enter(receivedDataList);
						receivedDataList.Add(temp);
						Monitor.Exit(receivedDataList);
						dataCounter++;
					}
					else {

						// tell some thread that there is data to process
						if (dataCounter > 0) {
                            receiveEvent.Set();
						}

						int remaining = ioPacket.bytesRead - (index - 4);
						ioPacket2.receiveBuffer = new Byte[Math.Max(ReceiveBufferSize, len + 4)]; // room for the whole message
						System.Array.Copy(ioPacket.receiveBuffer, index - 4, ioPacket2.receiveBuffer, 0, remaining);
						ioPacket2.bytesRead = remaining;

						// Incomplete array should be sent to another full array
						ioPacket2.networkStream = ioPacket.networkStream;
						try
						{
							ioPacket2.networkStream.BeginRead(ioPacket2.receiveBuffer, remaining, ioPacket2.receiveBuffer.Length - remaining, HandleDataReceive, ioPacket2);
						}
						catch (System.IO.IOException)
						{
							Stop();
						}
						catch (System.ObjectDisposedException)
						{
						}

						return;
					}

					// remove the length of the object
					index += len;

				}
			}
			else {
				// nothing read (or the read failed): the other end closed the connection
				Stop();
				OnConnectionClosed();
				return;
			}



			// if there is a full array to process, tell some thread to process it
			if (dataCounter > 0) {
                receiveEvent.Set();
			}

			// Loop and process more

			ioPacket2.receiveBuffer = new Byte[ReceiveBufferSize];
			ioPacket2.networkStream = ioPacket.networkStream;
			try
			{
				ioPacket2.networkStream.BeginRead(ioPacket2.receiveBuffer, 0, ReceiveBufferSize, HandleDataReceive, ioPacket2);
			}
			catch (System.IO.IOException)
			{
				Stop();
			}
			catch (System.ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Recive thread
		/// </summary>
		private void ReceiveThread() {
			bool threadActive = true;
			while (threadActive) {
                // Lets wait until there is data to be processed
				// When this is true, remove the event barrier
				if (receiveEvent.WaitOne()) {
                    receiveEvent.Reset(); // reset barrier


					// Process all data
					while (receivedDataList.Count > 0) {
						// Get data, and remove it, under the lock that the read callback adds under
						Monitor.Enter(receivedDataList);
						byte[] data = receivedDataList[0];
						receivedDataList.RemoveAt(0);
						Monitor.Exit(receivedDataList);

						// We fire a event when we have deserialized the data to outside subscribers
						Object receivedObj = Serializer.DeSerialize(data);
						OnObjectReceived(new NetObjectEventArgs(receivedObj));
					}

				}
			}
		}

        public void Stop() {
            active = false;
            tcpClient.Close();
        }

    }

}
