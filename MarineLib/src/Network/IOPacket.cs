/*
 * Groups the buffer, the byte count and the stream of one network read so they can be passed along
 * together as a single object.
 */
using System.Net.Sockets;

namespace MarineLib.Network
{
    internal class IOPacket
    {
        /// <summary>
        /// Data array for storing received data 
        /// </summary>
        public byte[] receiveBuffer;
        /// <summary>
        /// Number of bytes received
        /// </summary>
        public int bytesRead;
        /// <summary>
        /// Reference to the network stream
        /// </summary>
        public NetworkStream networkStream;
    }
}
