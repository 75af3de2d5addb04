/*
 * Repeat rates from 200 microseconds to 36 milliseconds; the values run in two consecutive blocks,
 * with a gap between 10 ms and 13.3 ms.
 */
namespace ProfilerLib
{
    public enum RepeatRate
    {
        rate200us = 0x4b,
        rate500us = 0x4c,
        rate1ms = 0x4d,
        rate1p5ms = 0x4e,
        rate2ms = 0x4f,
        rate3ms = 80,
        rate4ms = 0x51,
        rate5ms = 0x52,
        rate7ms = 0x53,
        rate10ms = 0x54,

        rate13p3ms = 0x7b,
        rate18ms = 0x7c,
        rate26p7ms = 0x7d,
        rate36ms = 0x7e

    }
}
