/*
 * Base of the network packets, holding an ID and a send time, and serializable so subclasses
 * marked the same way can be serialized whole.
 */
using System;

namespace MarineLib.Network
{
    [Serializable]
    public class PacketObject
    {
        #region Public Fields

        /// <summary>
        /// Unique ID of the object, assigned when it is sent
        /// </summary>
        public UInt64 ID;
        /// <summary>
        /// Time of packet send
        /// </summary>
        public DateTime SentTime;
        #endregion
    }
}
