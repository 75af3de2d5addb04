/*
 * Hardware configuration type for the dual profiler, adding no members to HardwareConfiguration.
 */
using ProfilerLib.Device;

namespace ProfilerLib.DualProfiler
{
    public class DualProfilerConfiguration : HardwareConfiguration
    {
    }
}
