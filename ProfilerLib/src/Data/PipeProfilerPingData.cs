/*
 * Extends the raw ping bytes with the ping's time, sector and motor position.
 */
using System;

namespace ProfilerLib.Data
{
    public class PipeProfilerPingData : IPingData
    {
        public DateTime Timestamp { get; set; }

        public ushort Sector { get; set; }
        public ushort MotorPosition { get; set; }
    }
}
