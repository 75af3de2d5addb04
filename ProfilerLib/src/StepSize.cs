/*
 * Four selectable step sizes, each pinned to a fixed value, with one value skipped before the
 * largest.
 */
namespace ProfilerLib
{
    public enum StepSize
    {
        step09Degree = 0x3a,
        step18Degree = 0x3b,
        step27Degree = 0x3c,
        step36Degree = 0x3e,
    }
}
