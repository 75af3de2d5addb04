/*
 * Raw bytes of one ping.
 */
namespace ProfilerLib.Data
{
    public class IPingData
    {
        public byte[] Data { get; set;}
    }
}
