/*
 * Carries a NetControl value as a serializable packet, inheriting the ID and send time that every
 * packet holds.
 */
using System;

namespace MarineLib.Network
{
    [Serializable]
    public class ControlMessage : PacketObject
    {
        #region Constructor

        public ControlMessage(NetControl netControl)
            : base()
        {
            this.netControl = netControl;
        }
        #endregion

        #region Public Fields

        public NetControl netControl;
        #endregion
    }
}
