/*
 * Centre angles from 30 to 330 degrees in 30-degree steps, each with a fixed value; the values
 * skip 43 and 45.
 */
namespace ProfilerLib
{
    public enum CentreAngle
    {
        centre30Degree = 0x22,
        centre60Degree = 0x23,
        centre90Degree = 0x24,
        centre120Degree = 0x25,
        centre150Degree = 0x26,
        centre180Degree = 0x27,
        centre210Degree = 40,
        centre240Degree = 41,
        centre270Degree = 42,
        centre300Degree = 44,
        centre330Degree = 46,
    }
}
