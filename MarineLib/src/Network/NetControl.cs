namespace MarineLib.Network
{
    /// <summary>
    /// Control request carried by a ControlMessage.
    /// </summary>
    public enum NetControl
    {
        Disconnect
    }
}
