/*
 * Holds the scan head settings of a pipe profiler and keeps them consistent. SetRange derives the
 * sample rate, sample count and oversampling from a requested range and VOS, then recomputes
 * RepeatRate from those values. The increment and decrement methods step ArcSize and CentreAngle
 * through their enums, and their out overloads clamp the other value so the arc fits around the
 * centre angle. Save writes the settings as a marked, fixed-size binary record, and Clone copies
 * every stored setting into a new instance.
 */
using ProfilerLib.Data;
using System;
using System.IO;

namespace ProfilerLib.PipeProfiler
{
    public class ScanningParameters : IDataSettings, ICloneable
    {
        /// <summary>
        /// These backing fields are set only by SetRange, SetRangeAndVOS and Clone, so the public
        /// Range and VOS stay read-only.
        /// </summary>
        private double range;
        private double vos;

        public double Range { get { return range; } }
        public double VOS { get { return vos; } }

        // UWU Scan Head Parameters

        public ushort Samples { get; set; } = 200;
        public Byte Oversamples { get; set; } = 1;
        public StepSize StepSize { get; set; } = StepSize.step09Degree;
        public ArcSize ArcSize { get; set; } = ArcSize.arc360Degree;
        public CentreAngle CentreAngle { get; set; } = CentreAngle.centre180Degree;
        public PulseWidth PulseWidth { get; set; } = PulseWidth.width2us;
        public RepeatRate RepeatRate { get; set; } = RepeatRate.rate7ms;
        public ushort SampleRate { get; set; } = 200;
        public Byte TxPower { get; set; } = 4;
        /// <summary>
        /// Sectors is computed from ArcSize and StepSize on each read, so it is never stored, saved
        /// or cloned.
        /// </summary>
        public ushort Sectors { get { return (ushort)ProfilerDeviceHelper.GetNumberOfSteps(ArcSize, StepSize); } }

        #region Constructor

        /// <summary>
        /// The property initializers run first, then SetRange overwrites SampleRate, Samples,
        /// Oversamples and RepeatRate. With these arguments, Samples ends up as 208 and Oversamples
        /// as 5, as traced at SetRange.
        /// </summary>
        public ScanningParameters()
        {
            SetRange(1.0, 200, 1500.0); // Some default values
        }

        #endregion // Constructor

        #region ArcSize Increment / Decrement

        /// <summary>
        /// Steps ArcSize one enum value up and stops at 360 degrees. This overload does not check
        /// CentreAngle, so an arc that no longer fits its centre is left unchanged.
        /// </summary>
        public bool IncrementArcSize()
        {
            if (ArcSize < ArcSize.arc360Degree)
            {
                ArcSize++;

                return true;
            }

            return false;
        }

        // Acceptable to only allow samesize to change when user increments / decrements

        public bool IncrementArcSize(out bool centreAngleChanged)
        {
            // Takes the same step, then VerifyCentreAngle moves CentreAngle into the window the
            // new arc allows. The out flag is true only when the centre had to move.
            if (ArcSize < ArcSize.arc360Degree)
            {
                ArcSize++;

                centreAngleChanged = !VerifyCentreAngle();

                return true;
            }

            centreAngleChanged = false;
            return false;
        }

        public bool DecrementArcSize()
        {
            if (ArcSize > ArcSize.arc30Degree)
            {
                ArcSize--;

                return true;
            }

            return false;
        }

        public bool DecrementArcSize(out bool centreAngleChanged)
        {
            if (ArcSize > ArcSize.arc30Degree)
            {
                ArcSize--;

                // If the new arc is 270 degrees and the centre is 120, the centre becomes 150 and
                // the flag is true.
                centreAngleChanged = !VerifyCentreAngle();

                return true;
            }

            centreAngleChanged = false;
            return false;
        }

        #endregion // ArcSize Increment / Decrement

        #region CentreAngle Increment / Decrement

        /// <summary>
        /// Steps CentreAngle one position up and stops at 330, returning false when it is already
        /// there. This overload does not check ArcSize.
        /// </summary>
        public bool IncrementCentreAngle()
        {
            if (CentreAngle < CentreAngle.centre330Degree)
            {
                // Below 270, the step uses ++ on the enum. The steps from 270 to 300 and from 300
                // to 330 are assigned by name, so they do not depend on how the enum orders values
                // above 270.
                if (CentreAngle < CentreAngle.centre270Degree)
                {
                    CentreAngle++;
                }
                else if (CentreAngle == CentreAngle.centre270Degree)
                {
                    CentreAngle = CentreAngle.centre300Degree;
                }
                else if (CentreAngle == CentreAngle.centre300Degree)
                {
                    CentreAngle = CentreAngle.centre330Degree;
                }

                return true;
            }

            return false;
        }

        public bool IncrementCentreAngle(out bool arcSizeChanged)
        {
            if (CentreAngle < CentreAngle.centre330Degree)
            {
                if (CentreAngle < CentreAngle.centre270Degree)
                {
                    CentreAngle++;
                }
                else if (CentreAngle == CentreAngle.centre270Degree)
                {
                    CentreAngle = CentreAngle.centre300Degree;
                }
                else if (CentreAngle == CentreAngle.centre300Degree)
                {
                    CentreAngle = CentreAngle.centre330Degree;
                }

                // VerifyArcSize then narrows ArcSize if it is too wide for the new centre. For
                // example, moving to 300 degrees with a 180 degree arc cuts the arc to 120 and
                // sets the flag.
                arcSizeChanged = !VerifyArcSize();

                return true;
            }

            arcSizeChanged = false;
            return false;
        }

        /// <summary>
        /// This mirrors IncrementCentreAngle and stops at 30. Values below 300 step with --, while
        /// 330 goes to 300 and 300 goes to 270 by name.
        /// </summary>
        public bool DecrementCentreAngle()
        {
            if (CentreAngle > CentreAngle.centre30Degree)
            {
                if (CentreAngle < CentreAngle.centre300Degree)
                {
                    CentreAngle--;
                }
                else if (CentreAngle == CentreAngle.centre300Degree)
                {
                    CentreAngle = CentreAngle.centre270Degree;
                }
                else if (CentreAngle == CentreAngle.centre330Degree)
                {
                    CentreAngle = CentreAngle.centre300Degree;
                }

                return true;
            }

            return false;
        }

        public bool DecrementCentreAngle(out bool arcSizeChanged)
        {
            if (CentreAngle > CentreAngle.centre30Degree)
            {
                if (CentreAngle < CentreAngle.centre300Degree)
                {
                    CentreAngle--;
                }
                else if (CentreAngle == CentreAngle.centre300Degree)
                {
                    CentreAngle = CentreAngle.centre270Degree;
                }
                else if (CentreAngle == CentreAngle.centre330Degree)
                {
                    CentreAngle = CentreAngle.centre300Degree;
                }

                // ArcSize is narrowed here only when the new centre caps it below the current arc.
                arcSizeChanged = !VerifyArcSize();

                return true;
            }

            arcSizeChanged = false;
            return false;
        }

        #endregion // CentreAngle Increment / Decrement

        #region Combination Verifiers

        /// <summary>
        /// Caps ArcSize by the centre angle, with matching caps on either side of 180: 30 and 330
        /// allow up to 60, 60 and 300 up to 120, 90 and 270 up to 180, 120 and 240 up to 240, and
        /// 150 and 210 up to 270. Centre 180 has no case, so any arc is kept. Returns false only
        /// when it changed ArcSize.
        /// </summary>
        private bool VerifyArcSize()
        {
            switch (CentreAngle)
            {
                case CentreAngle.centre30Degree:
                    {
                        if (ArcSize > ArcSize.arc60Degree)
                        {
                            ArcSize = ArcSize.arc60Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre60Degree:
                    {
                        if (ArcSize > ArcSize.arc120Degree)
                        {
                            ArcSize = ArcSize.arc120Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre90Degree:
                    {
                        if (ArcSize > ArcSize.arc180Degree)
                        {
                            ArcSize = ArcSize.arc180Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre120Degree:
                    {
                        if (ArcSize > ArcSize.arc240Degree)
                        {
                            ArcSize = ArcSize.arc240Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre150Degree:
                    {
                        if (ArcSize > ArcSize.arc270Degree)
                        {
                            ArcSize = ArcSize.arc270Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre210Degree:
                    {
                        if (ArcSize > ArcSize.arc270Degree)
                        {
                            ArcSize = ArcSize.arc270Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre240Degree:
                    {
                        if (ArcSize > ArcSize.arc240Degree)
                        {
                            ArcSize = ArcSize.arc240Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre270Degree:
                    {
                        if (ArcSize > ArcSize.arc180Degree)
                        {
                            ArcSize = ArcSize.arc180Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre300Degree:
                    {
                        if (ArcSize > ArcSize.arc120Degree)
                        {
                            ArcSize = ArcSize.arc120Degree;

                            return false;
                        }

                        break;
                    }
                case CentreAngle.centre330Degree:
                    {
                        if (ArcSize > ArcSize.arc60Degree)
                        {
                            ArcSize = ArcSize.arc60Degree;

                            return false;
                        }

                        break;
                    }
            }

            return true;
        }

        /// <summary>
        /// Clamps CentreAngle to the nearer edge of the window the arc allows. Arcs of 90 and 120
        /// degrees allow 60 to 300, 150 and 180 allow 90 to 270, 210 and 240 allow 120 to 240, and
        /// 270 allows 150 to 210. Arc sizes with no case leave the centre unchanged. Returns false
        /// only when it moved CentreAngle.
        /// </summary>
        private bool VerifyCentreAngle()
        {
            switch (ArcSize)
            {
                case ArcSize.arc90Degree:
                    {
                        if (CentreAngle < CentreAngle.centre60Degree)
                        {
                            CentreAngle = CentreAngle.centre60Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre300Degree)
                        {
                            CentreAngle = CentreAngle.centre300Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc120Degree:
                    {
                        if (CentreAngle < CentreAngle.centre60Degree)
                        {
                            CentreAngle = CentreAngle.centre60Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre300Degree)
                        {
                            CentreAngle = CentreAngle.centre300Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc150Degree:
                    {
                        if (CentreAngle < CentreAngle.centre90Degree)
                        {
                            CentreAngle = CentreAngle.centre90Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre270Degree)
                        {
                            CentreAngle = CentreAngle.centre270Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc180Degree:
                    {
                        if (CentreAngle < CentreAngle.centre90Degree)
                        {
                            CentreAngle = CentreAngle.centre90Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre270Degree)
                        {
                            CentreAngle = CentreAngle.centre270Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc210Degree:
                    {
                        if (CentreAngle < CentreAngle.centre120Degree)
                        {
                            CentreAngle = CentreAngle.centre120Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre240Degree)
                        {
                            CentreAngle = CentreAngle.centre240Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc240Degree:
                    {
                        if (CentreAngle < CentreAngle.centre120Degree)
                        {
                            CentreAngle = CentreAngle.centre120Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre240Degree)
                        {
                            CentreAngle = CentreAngle.centre240Degree;

                            return false;
                        }

                        break;
                    }
                case ArcSize.arc270Degree:
                    {
                        if (CentreAngle < CentreAngle.centre150Degree)
                        {
                            CentreAngle = CentreAngle.centre150Degree;

                            return false;
                        }
                        else if (CentreAngle > CentreAngle.centre210Degree)
                        {
                            CentreAngle = CentreAngle.centre210Degree;

                            return false;
                        }

                        break;
                    }
                // A full circle fits only when centred at 180, so any other centre is reset.
                case ArcSize.arc360Degree:
                    {
                        if (CentreAngle != CentreAngle.centre180Degree)
                        {
                            CentreAngle = CentreAngle.centre180Degree;

                            return false;
                        }

                        break;
                    }
            }

            return true;
        }

        #endregion // Combination Verifiers

        #region Range

        /// <summary>
        /// Tries sample rates from 200 upward in steps of 20, up to 100 times. At each rate,
        /// oversampling grows from 0 until the requested samples would reach past the range, and
        /// the sample count is then recomputed to cover the range. Example: range 1.0, 200 samples,
        /// VOS 1500 at rate 200; oversamples 6 reaches 1.92 and overshoots, so 5 is used, giving
        /// samples = 1.0 / 0.0048 = 208. Results are stored, returning true, only when the final
        /// count is positive and below 1000.
        /// </summary>
        public bool SetRange(double range, ushort requestedSamples, double vos)
        {
            ushort sampleRate = 200;

            // Attempt to set best sample rate

            // Calculation of sample range
            // samples[0-2047] * sampleRate[100e9ns = 10Mhz] * (2^oversamples)[0-8] * VOS[0.77-1.6] / 2 = range [metres]

            // Step 1: Calculate the correct oversamples and sample rate to achieve maximum range

            bool found = false;

            // This caps the recomputed sample count. A rate is accepted with at most this many
            // samples, but the final check needs strictly fewer.
            const int MaxSamples = 1000;

            ushort actualSamples = 0;

            int oversamples = 0;

            // First find a sampleRate that works for at least no oversamples - this will be as close as possible to the requested range

            for (int n = 0; n < 100; n++)
            {
                double remainder = double.MaxValue;

                for (oversamples = 0; oversamples < 8; oversamples++)
                {
                    double reachedRange = requestedSamples * ((sampleRate) * Math.Pow(10, -9)) * Math.Pow(2, oversamples) * vos / 2;

                    remainder = range - reachedRange;

                    // Overshooting the range steps back one oversampling level, so the recomputed
                    // count stays at or above requestedSamples. Levels 0 and 1 are kept as they
                    // are, and there the count can fall below requestedSamples.
                    if (remainder < 0)
                    {
                        if (oversamples > 1)
                        {
                            oversamples--;
                        }

                        found = true;

                        break;
                    }
                    else if (remainder < 0.01)
                    {
                        // Close enough

                        found = true;

                        break;
                    }
                }

                if (found)
                {
                    // The cast truncates, so 208.33 becomes 208. A count above 1000 sends the loop
                    // to the next rate, which needs fewer samples for the same range.
                    actualSamples = (ushort)(range / (sampleRate * Math.Pow(10, -9) * Math.Pow(2, oversamples) * vos / 2));

                    if (actualSamples <= MaxSamples)
                    {
                        break;
                    }
                }

                // A range of 0 gives a count of 0 at the first rate, which fails the final check
                // below. If no rate breaks the loop, the last computed count decides the outcome.
                sampleRate += 20;
            }

            // Make sure this completes in a valid range

            if (actualSamples * ((sampleRate) * Math.Pow(10, -9)) * Math.Pow(2, oversamples) * vos / 2 > 0 && actualSamples < MaxSamples)
            {
                // Step 2 : Assign to settings object

                this.vos = vos;
                // The requested range is stored, not the slightly shorter range that the truncated
                // count covers.
                this.range = range;
                this.SampleRate = sampleRate;
                this.Samples = actualSamples;
                // These values must be stored before RepeatRate is recomputed below, because
                // CalulateRepeatRate reads them.
                this.Oversamples = (Byte)oversamples;

                // Calculate the new repeat rate based on the changes to parameters

                RepeatRate = CalulateRepeatRate();

                return true;
            }

            // On failure no setting is touched, so the previous values stay in force.
            return false;
        }

        /// <summary>
        /// Stores range and VOS only; Samples, SampleRate, Oversamples and RepeatRate are not
        /// recalculated, so they may no longer match the stored range.
        /// </summary>
        public void SetRangeAndVOS(double range, double vos)
        {
            this.range = range;
            this.vos = vos;
        }

        /// <summary>
        /// Estimates the time of one sector and maps it to a RepeatRate through
        /// ProfilerDeviceHelper.GetRepeatRate. For the constructor defaults, 200 × 208 × 2^5 /
        /// 1,000,000 + 0.1 gives about 1.43.
        /// </summary>
        private RepeatRate CalulateRepeatRate()
        {
            // Minimum repeat rate

            double minimumRepeatRate = 0.0;

            // Maximum repeat rate is based entirely on the timings of each sector
            // this is: sample rate * samples * 2^oversamples / 1000000 + 0.1 for command transition time

            double sectorTime = SampleRate * Samples * Math.Pow(2, Oversamples) / 1000000.0 + 0.1;

            // Get the resulting repeat rate

            if (sectorTime > minimumRepeatRate)
            {
                // For non-negative settings, sectorTime is at least 0.1, so this is the branch
                // taken.
                return ProfilerDeviceHelper.GetRepeatRate(sectorTime);
            }
            else
            {
                return ProfilerDeviceHelper.GetRepeatRate(minimumRepeatRate);
            }
        }

        #endregion // Range

        #region Data Interface

        /// <summary>
        /// These are the bytes written after the size field: ushort Samples and SampleRate (4),
        /// seven single-byte fields (7) and two doubles (16), which make 27.
        /// </summary>
        public int SaveSize { get { return 27; } }

        /// <summary>
        /// Writes a two-byte marker, then SaveSize as a 4-byte int, then the settings in a fixed
        /// order that a reader must follow. Returns false on an I/O or disposed-stream error, and
        /// any bytes written before the error stay in the stream.
        /// </summary>
        public bool Save(BinaryWriter bw)
        {
            bool ret = false;

            try
            {
                bw.Write(new byte[] { 0x53, 0x50 }); // Marker
                bw.Write(SaveSize); // Size

                bw.Write(Samples);
                bw.Write(Oversamples);
                bw.Write((Byte)StepSize);
                bw.Write((Byte)ArcSize);
                bw.Write((Byte)CentreAngle);
                bw.Write((Byte)PulseWidth);
                bw.Write((Byte)RepeatRate);
                bw.Write(SampleRate);
                bw.Write(TxPower);

                // Range and VOS - not part of instrument but used for reference

                bw.Write(range);
                bw.Write(vos);

                ret = true;
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }

            return ret;
        }

        #endregion // Data Interface

        /// <summary>
        /// The constructor first runs SetRange with its defaults, then the initializer overwrites
        /// every stored setting, including the private range and vos, so the copy matches this
        /// instance. Sectors follows from the copied ArcSize and StepSize.
        /// </summary>
        public object Clone()
        {
            return new ScanningParameters()
            {
                Samples = Samples,
                Oversamples = Oversamples,
                StepSize = StepSize,
                ArcSize = ArcSize,
                CentreAngle = CentreAngle,
                PulseWidth = PulseWidth,
                RepeatRate = RepeatRate,
                SampleRate = SampleRate,
                TxPower = TxPower,
                range = range,
                vos = vos
            };
        }
    }
}
