using System;

namespace ProfilerLib
{
    /// <summary>
    /// Tables of the pipe profiler head. The motor has 400 positions a turn, 0.9° each, with its
    /// ends at positions 0 and 400; angles are given in those positions ("gradians").
    /// </summary>
    public static class ProfilerDeviceHelper
    {
        public const int PositionsPerTurn = 400;
        public const double DegreesPerPosition = 0.9;

        private static readonly ArcSize[] arcSizes = { ArcSize.arc30Degree, ArcSize.arc60Degree, ArcSize.arc90Degree,
            ArcSize.arc120Degree, ArcSize.arc150Degree, ArcSize.arc180Degree, ArcSize.arc210Degree, ArcSize.arc240Degree,
            ArcSize.arc270Degree, ArcSize.arc360Degree };
        private static readonly double[] arcDegrees = { 30, 60, 90, 120, 150, 180, 210, 240, 270, 360 };

        private static readonly CentreAngle[] centreAngles = { CentreAngle.centre30Degree, CentreAngle.centre60Degree,
            CentreAngle.centre90Degree, CentreAngle.centre120Degree, CentreAngle.centre150Degree, CentreAngle.centre180Degree,
            CentreAngle.centre210Degree, CentreAngle.centre240Degree, CentreAngle.centre270Degree, CentreAngle.centre300Degree,
            CentreAngle.centre330Degree };
        private static readonly double[] centreDegrees = { 30, 60, 90, 120, 150, 180, 210, 240, 270, 300, 330 };

        private static readonly StepSize[] stepSizes = { StepSize.step09Degree, StepSize.step18Degree, StepSize.step27Degree,
            StepSize.step36Degree };
        private static readonly double[] stepDegrees = { 0.9, 1.8, 2.7, 3.6 };

        private static readonly RepeatRate[] repeatRates = { RepeatRate.rate200us, RepeatRate.rate500us, RepeatRate.rate1ms,
            RepeatRate.rate1p5ms, RepeatRate.rate2ms, RepeatRate.rate3ms, RepeatRate.rate4ms, RepeatRate.rate5ms,
            RepeatRate.rate7ms, RepeatRate.rate10ms, RepeatRate.rate13p3ms, RepeatRate.rate18ms, RepeatRate.rate26p7ms,
            RepeatRate.rate36ms };
        private static readonly double[] repeatPeriodsMs = { 0.2, 0.5, 1, 1.5, 2, 3, 4, 5, 7, 10, 13.3, 18, 26.7, 36 };

        #region Motor Positions

        /// <summary>
        /// Half the arc in motor positions, rounded: half of 360° is 200, half of 30° is 17.
        /// </summary>
        public static int GetHalfArcSizeGradians(ArcSize arcSize)
        {
            return (int)Math.Round(arcDegrees[Array.IndexOf(arcSizes, arcSize)] / DegreesPerPosition / 2);
        }

        /// <summary>
        /// The centre in motor positions, rounded: 180° is 200, 30° is 33.
        /// </summary>
        public static int GetCentreAngleGradians(CentreAngle centreAngle)
        {
            return (int)Math.Round(centreDegrees[Array.IndexOf(centreAngles, centreAngle)] / DegreesPerPosition);
        }

        private static int GetStepGradians(StepSize stepSize)
        {
            return Array.IndexOf(stepSizes, stepSize) + 1;
        }

        /// <summary>
        /// Sectors in the arc: one a step, the last step may be short (360° at 2.7° gives 134).
        /// </summary>
        public static int GetNumberOfSteps(ArcSize arcSize, StepSize stepSize)
        {
            int step = GetStepGradians(stepSize);

            return (2 * GetHalfArcSizeGradians(arcSize) + step - 1) / step;
        }

        /// <summary>
        /// Pings the unit sends in one sweep: one at each step from the first to the last position
        /// of the arc around the centre, the arc cut at the motor's ends. 360° at 0.9° gives 400.
        /// </summary>
        public static int GetNumberOfPings(ArcSize arcSize, CentreAngle centreAngle, StepSize stepSize)
        {
            int minPosition = Math.Max(0, GetCentreAngleGradians(centreAngle) - GetHalfArcSizeGradians(arcSize));
            int maxPosition = Math.Min(PositionsPerTurn - 1, GetCentreAngleGradians(centreAngle) + GetHalfArcSizeGradians(arcSize) - 1);

            return (maxPosition - minPosition) / GetStepGradians(stepSize) + 1;
        }

        #endregion // Motor Positions

        #region Repeat Rate

        /// <summary>
        /// The repeat period in seconds, e.g. rate7ms gives 0.007.
        /// </summary>
        public static double GetRepeatRate(RepeatRate repeatRate)
        {
            return repeatPeriodsMs[Array.IndexOf(repeatRates, repeatRate)] / 1000.0;
        }

        /// <summary>
        /// The shortest rate whose period is at least the given milliseconds; longer than 36 ms
        /// gives rate36ms.
        /// </summary>
        public static RepeatRate GetRepeatRate(double milliseconds)
        {
            for (int i = 0; i < repeatRates.Length; i++)
            {
                if (repeatPeriodsMs[i] >= milliseconds)
                    return repeatRates[i];
            }

            return RepeatRate.rate36ms;
        }

        #endregion // Repeat Rate

        #region Conversions

        /// <summary>
        /// Tilt from the 12-bit inclinometer reading of older heads: mid-scale (2048) is level and
        /// the full scale spans ±1 g, the sine of the tilt. 3072 gives 30°, 1024 gives -30°.
        /// </summary>
        public static double VoltsToDegrees(short reading)
        {
            double g = Math.Max(-1.0, Math.Min(1.0, (reading - 2048) / 2048.0));

            return Math.Asin(g) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The arc nearest the given degrees.
        /// </summary>
        public static ArcSize GetArcSizeFromAngle(double degrees)
        {
            return arcSizes[Nearest(arcDegrees, degrees)];
        }

        public static CentreAngle GetCentreAngleFromAngle(double degrees)
        {
            return centreAngles[Nearest(centreDegrees, degrees)];
        }

        public static StepSize GetStepSize(double degrees)
        {
            return stepSizes[Nearest(stepDegrees, degrees)];
        }

        internal static double GetArcSizeDegrees(ArcSize arcSize)
        {
            return arcDegrees[Array.IndexOf(arcSizes, arcSize)];
        }

        internal static double GetCentreAngleDegrees(CentreAngle centreAngle)
        {
            return centreDegrees[Array.IndexOf(centreAngles, centreAngle)];
        }

        private static int Nearest(double[] table, double value)
        {
            int nearest = 0;
            for (int i = 1; i < table.Length; i++)
            {
                if (Math.Abs(table[i] - value) < Math.Abs(table[nearest] - value))
                    nearest = i;
            }

            return nearest;
        }

        #endregion // Conversions
    }
}
