/*
 * Profiler device kinds: pipe, dual or quad.
 */
namespace ProfilerLib
{
    public enum DeviceType
    {
        PipeProfiler,
        DualProfiler,
        QuadProfiler
    }
}
