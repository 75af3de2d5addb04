/*
 * Arc sizes from 30 to 270 degrees in 30-degree steps, plus 360, each pinned to a fixed numeric
 * value.
 */
namespace ProfilerLib
{
    public enum ArcSize
    {
        arc30Degree = 48,
        arc60Degree = 49,
        arc90Degree = 0x32,
        arc120Degree = 0x33,
        arc150Degree = 0x34,
        arc180Degree = 0x35,
        arc210Degree = 0x36,
        arc240Degree = 0x37,
        arc270Degree = 0x38,
        arc360Degree = 0x39,
    }
}
