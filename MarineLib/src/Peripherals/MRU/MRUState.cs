using System;

namespace MarineLib.Peripherals.MRU
{
    /// <summary>
    /// One reading of a motion reference unit. Pitch and roll are in radians.
    /// </summary>
    public class MRUState
    {
        public double HorizontalAcceleration { get; set; }
        public double VerticalAcceleration { get; set; }
        public double Heave { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
