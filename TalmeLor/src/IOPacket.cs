/*
 * Pairs a socket with a 4096-byte receive buffer.
 */
using System.Net.Sockets;

namespace TalmeLor
{
    internal class IOPacket
    {
        public readonly Socket Socket;
        public byte[] ReceiveBuffer = new byte[4096];

        public IOPacket(Socket socket)
        {
            this.Socket = socket;
        }
    }
}
