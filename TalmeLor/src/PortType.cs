/*
 * The kind of link an IOReport event came through. UDPDevice always reports UDP.
 */
namespace TalmeLor
{
    public enum PortType
    {
        Serial,
        Ethernet,
        UDP
    }
}
