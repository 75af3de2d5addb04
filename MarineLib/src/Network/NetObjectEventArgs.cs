/*
 * Event data for Client.ObjectReceived. It holds one deserialized message as a plain object, which
 * handlers cast to the type they expect.
 */
using System;

namespace MarineLib.Network
{
    public class NetObjectEventArgs : EventArgs
    {
        #region Constructor

        public NetObjectEventArgs(object obj)
        {
            this.Object = obj;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The object received
        /// </summary>
        public object Object { get; private set; }
        #endregion
    }
}
