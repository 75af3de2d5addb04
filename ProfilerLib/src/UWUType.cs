/*
 * UWUType options: None, which is zero, or one of two profiler models.
 */
namespace ProfilerLib
{
    public enum UWUType
    {
        None,
        Profiler1512,
        Profiler2512,
    }
}
