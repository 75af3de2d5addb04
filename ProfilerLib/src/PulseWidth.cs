/*
 * Pulse widths from 2 to 20 microseconds, mapped to consecutive fixed values.
 */
namespace ProfilerLib
{
    public enum PulseWidth
    {
        width2us = 0x45,
        width4us = 0x46,
        width8us = 0x47,
        width12us = 0x48,
        width16us = 0x49,
        width20us = 0x4a,
    }
}
