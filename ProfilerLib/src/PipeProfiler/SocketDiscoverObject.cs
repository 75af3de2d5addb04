using System.Net.Sockets;
using System.Threading;

namespace ProfilerLib.PipeProfiler
{
    /// <summary>
    /// State of one pending discovery receive: the socket it runs on, the event to set when a
    /// reply arrives, and the buffer the reply is read into.
    /// </summary>
    public class SocketDiscoverObject
    {
        public Socket AcceptSocket { get; set; }

        public ManualResetEventSlim ResetEvent { get; set; }

        /// <summary>
        /// Larger than any reply that fits one Ethernet frame.
        /// </summary>
        public byte[] Buffer { get; } = new byte[2048];
    }
}
