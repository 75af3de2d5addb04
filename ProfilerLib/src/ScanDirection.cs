/*
 * Scan direction, with Unknown as the default zero value.
 */
namespace ProfilerLib
{
    public enum ScanDirection
    {
        Unknown,
        Clockwise,
        AntiClockwise
    }
}
