/*
 * Event data for Client.ConnectionStateChanged, carrying the state that was just entered. Only the
 * constructor sets State.
 */
using System;

namespace MarineLib.Network
{
    public class NetConnectionStateEventArgs : EventArgs
    {
        #region Constructor

        public NetConnectionStateEventArgs(ConnectionState state)
        {
            this.State = state;
        }
        #endregion

        #region Public Properties

        public ConnectionState State { get; private set; }
        #endregion
    }
}
