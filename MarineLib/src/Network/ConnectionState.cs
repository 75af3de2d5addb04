/*
 * The connection states of Client: Connect moves from Disconnected to Connecting, then to
 * Connected or back to Disconnected.
 */
namespace MarineLib.Network
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
