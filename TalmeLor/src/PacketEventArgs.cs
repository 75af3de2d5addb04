/*
 * Event data for one frame: the source and destination MAC addresses and the frame bytes, assigned
 * once in the constructor and readonly afterwards.
 */
using System;
using System.Net.NetworkInformation;

namespace TalmeLor
{
    public class PacketEventArgs : EventArgs
    {
        public readonly PhysicalAddress SourceMacAddress;
        public readonly PhysicalAddress DestinationMacAddress;
        public readonly byte[] PacketBytes;

        public PacketEventArgs(PhysicalAddress source, PhysicalAddress destination, byte[] bytes)
        {
            this.SourceMacAddress = source;
            this.DestinationMacAddress = destination;
            this.PacketBytes = bytes;
        }
    }
}
