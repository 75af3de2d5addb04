/*
 * A TCP server that accepts clients on a background thread and fans packets in and out.
 * AcceptConnections listens on Port on all interfaces. It issues one asynchronous accept at a time
 * and blocks on allDone until acceptCallback or Stop signals it. Each accepted TcpClient becomes a
 * ClientHandler kept in clients under a lock on that list. Its received objects are re-raised as
 * ReceivedObject, and its ConnectionClosed removes it. Stop clears active, and the loop then stops
 * the listener, stops and clears all handlers, and raises ClientStatusUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace MarineLib.Network
{
    public class Server
    {

		public int Port { get; set; } = 8000;
		protected bool active = false;


		protected Thread listenerThread;
		private ulong id = 0; // TCP client handler counter
		/// <summary>
		/// With a count of one, only one accept loop runs at a time. A second Start blocks its new
		/// thread until the previous loop releases on exit.
		/// </summary>
		protected Semaphore threadRunning = new Semaphore(1, 1);
		protected List<ClientHandler> clients = new List<ClientHandler>();
		protected ManualResetEvent allDone = new ManualResetEvent(false);

		// Events
		public event EventHandler ClientStatusUpdate;
        public event EventHandler<NetObjectEventArgs> ReceivedObject;

        protected virtual void OnReceivedObject(NetObjectEventArgs args)
        {
            EventHandler<NetObjectEventArgs> handler = ReceivedObject;
            if (handler != null) {
                handler(this, args);
            }
        }
        public int Connections {
            get { return clients.Count; }
        }



        public Server() {
        }

		public System.Net.IPAddress[] GetLocalIPAddresses() {
			// An empty host name makes Dns return the local machine's addresses.
			return Dns.GetHostAddresses(string.Empty);
		}



		/// <summary>
		/// Start the listener thread.
		/// </summary>
		public void Start() {
			// Listener thread
			listenerThread = new Thread(new ThreadStart(AcceptConnections));
            listenerThread.Name = "Server AcceptConnections Thread";
            listenerThread.IsBackground = true; // causes thread to terminate when application ends
			listenerThread.Start();
		}

		public void Stop() {
			active = false;
			allDone.Set(); // wake the accept loop so it closes the listener and the clients
		}




		/// <summary>
		/// Sends a PacketObject to all subsribed ClientHandlers.
		/// </summary>
		/// <param name="ob"></param>
		public void BroadcastObject(PacketObject ob) {
			// Holding the list lock keeps handlers from being added or removed while the packet is
			// sent to each of them.
			Monitor.Enter(clients);
            foreach (var item in clients) {
				item.SendObject(ob);
            }
			Monitor.Exit(clients);

		}
		


		/// <summary>
		/// New incomming connections.
		/// </summary>
		private void AcceptConnections() {

            threadRunning.WaitOne();

			TcpListener listener = new TcpListener(IPAddress.Any, Port);

			active = true;
			try {
				listener.Start();
			}
			catch (SocketException) {
				this.active = false;
				threadRunning.Release();
				return;
			}


			while (active) {
				try {
					// Reset comes before the accept so that a Set from the callback or from Stop
					// is not lost.
					allDone.Reset();
					listener.BeginAcceptTcpClient(new AsyncCallback(this.acceptCallback), listener);
					allDone.WaitOne();
				}
				catch (SocketException) {
				}
			}

			listener.Stop();

            Monitor.Enter(clients);
            foreach (var item in clients) {
                // Unsubscribing first means a handler that closes while stopping cannot reach
                // clientHandler_ConnectionClosed and change the list during this loop.
                item.ConnectionClosed -= clientHandler_ConnectionClosed;
                item.Stop();
            }


            // Clear clients
            clients.Clear();
            Monitor.Exit(clients);
			if (ClientStatusUpdate != null) {
				ClientStatusUpdate(this, new EventArgs());
			}


			// Tell waits we are exiting
			threadRunning.Release();
		}

		/// <summary>
		/// This is a callback method
		/// </summary>
		/// <param name="ar"></param>
		private void acceptCallback(IAsyncResult ar) {

			allDone.Set();
			if (!active) return; // the listener is closing
			TcpClient client = ((TcpListener)ar.AsyncState).EndAcceptTcpClient(ar);


			// Create a new ClientHandler (which creates a new thread to wait and receive incoming packets), and then add it to our List of clients
			var newClient = new ClientHandler(client, id++);
			newClient.ConnectionClosed += new EventHandler(clientHandler_ConnectionClosed);
			newClient.ObjectReceived += clientHandler_ObjectReceived;
			Monitor.Enter(clients); // until it is in the list, a close cannot remove it nor a broadcast reach it
			newClient.Start();


			// Add new client save our client to a list, and remove the client after our handler disconnects
			clients.Add( newClient );
			Monitor.Exit(clients);

		}

        private void clientHandler_ObjectReceived(object sender, NetObjectEventArgs e) {
            OnReceivedObject(new NetObjectEventArgs(e.Object));
        }

        private void clientHandler_ConnectionClosed(object sender, EventArgs e) {

			Monitor.Enter(clients);
			clients.Remove((ClientHandler)sender);
			Monitor.Exit(clients);

			if (ClientStatusUpdate != null) {
				ClientStatusUpdate(this, new EventArgs());
			}


		}


	}
}
