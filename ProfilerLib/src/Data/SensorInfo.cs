/*
 * One sensor reading matched to frames by Timestamp; the .img readers fill Pitch and Roll in
 * radians, converted from the file's degrees.
 */
using System;

namespace ProfilerLib.Data
{
    public class SensorInfo
    {
        public DateTime Timestamp { get; set; }
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public float Temperature { get; set; }
        public float SupplyVoltage { get; set; }
        public double CablePayout { get; set; }
    }
}
