/*
 * Describes one frame or datagram sent or received on a port, stamped with the local time at which
 * it was created.
 */
using System;

namespace TalmeLor
{
    public class IOReportEventArgs : EventArgs
    {
        public readonly DateTime Timestamp;
        public readonly IOType IOType;
        public readonly PortType PortType;
        /// <summary>
        /// An object so each port type can use its own kind of identifier; MEEthernetDevice passes
        /// the source MAC address as text.
        /// </summary>
        public readonly object PortID;
        public readonly byte[] Data;

        public IOReportEventArgs(IOType ioType, PortType portType, object portID, byte[] data)
        {
            this.Timestamp = DateTime.Now;
            this.IOType = ioType;
            this.PortType = portType;
            this.PortID = portID;
            this.Data = data;
        }




    }
}
