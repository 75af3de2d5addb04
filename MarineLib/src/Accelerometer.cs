using System;

namespace MarineLib
{
    /// <summary>
    /// Tilt from a three-axis accelerometer at rest, where the only acceleration is gravity.
    /// </summary>
    public static class Accelerometer
    {
        /// <summary>
        /// Pitch is the tilt of the x axis and roll the tilt of the y axis out of the horizontal,
        /// each in radians within ±π/2; the counts may be in any unit. Gravity along +z (or none)
        /// gives BottomUp, along -z TopUp. All three counts zero give NaN for pitch and roll.
        /// </summary>
        public static void CalculateAccelerometerPitchRoll(double x, double y, double z, out double pitch, out double roll, out Orientation orientation)
        {
            pitch = Math.Atan(x / Math.Sqrt(y * y + z * z));
            roll = Math.Atan(y / Math.Sqrt(x * x + z * z));
            orientation = z < 0 ? Orientation.TopUp : Orientation.BottomUp;
        }
    }
}
