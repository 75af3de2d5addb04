/*
 * Ways the data source is connected: USB, serial, two Ethernet variants, or pipe profiler.
 */
namespace ProfilerLib.Data.IMG2
{
    public enum DAQType
    {
        USB,
        Serial,
        EthernetUWU,
        EthernetExternal,
        PipeProfiler
    }
}
