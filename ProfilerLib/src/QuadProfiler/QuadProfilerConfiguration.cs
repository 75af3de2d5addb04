/*
 * Holds the settings for a profiler sonar and builds its time-varied gain (TVG) curve. Changing
 * the gain, TVG power or TVG range rebuilds a 256-entry dB curve and its byte form, and the
 * constructor builds it once. AutoConfigurePower sets the pulse length and transmit power from
 * ActualRange and ActualResolution. GetEstimatedRangeAndResolution clamps the chosen resolution,
 * the selected range and VOS, then works out the range and sample count the hardware can reach.
 * CompareTo and Clone each cover only a subset of the fields.
 */
using System;

namespace ProfilerLib.QuadProfiler
{
    public class QuadProfilerConfiguration :
ICloneable
    {
        /// <summary>
        /// Used by GetMaxPulseLength and by GetEstimatedRangeAndResolution, which clamps it to
        /// 1375..1625.
        /// </summary>
        public double VOS { get; set; } = 1500;

        public double SectorAngle { get; set; } = 2.0943951023931953;

        public ushort PulseLength { get; set; } = 50; //micro seconds

        /// <summary>
        /// Fixed at 192, so the Sectors check in CompareTo always matches between two instances.
        /// </summary>
        private ushort Sectors { get { return 192; } }

        public byte[] TVGBytes { get; set; }

        private double tvgRange = 10;

        private int tvgGain = 40;

        private byte txPower;

        private double[] tvgArray;

        private int tvgPower;

        private double[] rangeChoices;

        private int selectedRangeIndex;

        /// <summary>
        /// ActualRange and ActualResolution drive AutoConfigurePower. The estimate method does not
        /// write back to either of them.
        /// </summary>
        public double ActualRange { get; set; } = 2.0;

        public int ResolutionChoice { get; set; } = 1000;

        public int ActualResolution { get; set; } = 1000;

        public bool FlipData { get; set; } = true;

        public double TransmitFrequency { get; set; } = 720000;

        public bool AutoPower { get; set; } = true;

        public event EventHandler TVGPowerChanged;

        protected void OnTVGPowerChanged()
        {
            if (TVGPowerChanged != null)
            {
                TVGPowerChanged(this, EventArgs.Empty);
            }
        }


        public double[] RangeChoices
        {
            get
            {
                return rangeChoices;
            }
        }

        public int SelectedRangeIndex
        {
            get { return selectedRangeIndex; }
            set
            {
                // An out-of-range index is ignored without an error, so the previous selection
                // stays.
                if (value >= 0 && value < rangeChoices.Length)
                {
                    selectedRangeIndex = value;
                }
            }
        }

        public double TargetRange
        {
            get
            {
                // With the default index 0, this returns 2.
                return rangeChoices[selectedRangeIndex];
            }
        }


        public double[] TVGArray
        {
            get
            {
                return tvgArray;
            }
        }

        public int TVGGain
        {
            get { return tvgGain; }
            set
            {
                if (tvgGain != value)
                {
                    tvgGain = value;
                    SetTVGArray();
                }
            }
        }

        public double TVGGainPercent
        {
            get
            {
                // Maps gain 40..80 onto 0..100 percent, so a gain of 60 gives 50. The TVGGain
                // setter does not clamp, so other gains fall outside that span.
                return ((tvgGain - 40.0) / 40.0) * 100.0;
            }
        }

        public int TVGPower
        {
            get { return tvgPower; }
            set
            {
                if (tvgPower != value)
                {
                    tvgPower = value;
                    SetTVGArray();
                    // Only a TVGPower change raises the event. It fires after the curve has been
                    // rebuilt, so handlers see the new TVGBytes.
                    OnTVGPowerChanged();
                }
            }
        }

        public double TVGRange
        {
            get { return tvgRange; }
            set
            {
                tvgRange = value;
                SetTVGArray();
            }
        }

        public byte TxPower
        {
            get { return txPower; }
            set { txPower = value; }
        }

        public QuadProfilerConfiguration()
        {
            rangeChoices = new double[] { 2, 3, 4, 5, 10, 15, 20, 25, 30, 40, 50, 60, 70, 80, 90, 100 };
            // Property initializers have already run at this point, so AutoPower is true. With
            // ActualRange 2 and ActualResolution 1000, this gives PulseLength 5 and txPower 7.
            SetTVGArray();
            if (AutoPower)
            {
                AutoConfigurePower();
            }
        }

        public void IncrementGain()
        {
            // Steps by 2 and caps at 80, so an odd gain such as 79 becomes 81 and is then set to
            // 80. The curve is rebuilt even when the gain is already at the cap.
            if(tvgGain < 80)
            {
                tvgGain += 2;
            }
            if(tvgGain > 80)
            {
                tvgGain = 80;
            }
            SetTVGArray();
        }

        public void DecrementGain()
        {
            if (tvgGain > 40)
            {
                tvgGain -= 2;
            }
            if (tvgGain < 40)
            {
                tvgGain = 40;
            }
            SetTVGArray();
        }

        public void IncrementRange()
        {
            // Changing the range index leaves the TVG curve and the power settings untouched.
            if (selectedRangeIndex < (rangeChoices.Length-1))
            {
                selectedRangeIndex = selectedRangeIndex + 1;
            }
        }
        public void DecrementRange()
        {
            if (selectedRangeIndex > 0)
            {
                selectedRangeIndex = selectedRangeIndex - 1;
            }
        }
        
        private void SetTVGArray()
        {
            TVGBytes = new byte[256];
            tvgArray = new double[256];
            // Splits the TVG range over 256 bins. A range of 10 gives about 0.039 per bin.
            double binLength = tvgRange/ TVGBytes.Length;
            double bytesPerDB = 3.2;
            double ReducedGainPercentage = tvgPower/100.0;

            for (int i = 0; i < TVGBytes.Length; i++)
            {
                // A 20·log10 spreading term, scaled down by TVGPower percent and offset by (80 -
                // gain). With range 10, power 0 and gain 40, bin 0 gives about -79.7 dB and bin
                // 255 gives about -59.2 dB.
                double gain = ((1.0 - ReducedGainPercentage) * (20.0 * Math.Log10((1.0 + binLength * ((double)(i + 1))) / 100.0))) - (80 - tvgGain);
                gain = Math.Max(gain, -80);
                gain = Math.Min(gain, 0);
                tvgArray[i] = gain;
                // Converts attenuation at 3.2 per dB, capped at 128, so 0 dB maps to byte 255 and
                // 40 dB or more maps to 127. For example, -19.17 dB gives 255 - 61.3, which
                // truncates to 193.
                double value = 0 + (bytesPerDB * (-gain));
                value = Math.Max(value, 0);
                value = Math.Min(value, 128);
                TVGBytes[i] = (byte)((double)255 - value); 
            }

        }

        public void AutoConfigurePower()
        {
            // Gives microseconds: range 2 at resolution 1000 yields 4, which is below 10 and so is
            // set to 5.
            double maxVol = ((ActualRange / (ActualResolution * 500)) * 1e6);
            if(maxVol < 10)
            {
                maxVol = 5;
            }
            PulseLength = (ushort)maxVol;
            // Power rises by 1.1 per unit of range and is clamped to 0..60, so any range of 50 or
            // more gives 60.
            double pow = 5 + 1.1 * ActualRange;
            if(pow < 0)
            {
                pow = 0;
            }
            else if(pow > 60)
            {
                pow = 60;
            }
            txPower = (byte)(pow);
        }

        public ushort GetMaxPulseLength()
        {
            // Round-trip time, with a floor of 0.033333 s. The pulse is 0.5% of that time in
            // microseconds. Range 2 gives 166; range 100 at VOS 1500 gives 666.
            double sec = (ActualRange / VOS) * 2;
            if(sec < 0.033333)
            {
                sec = 0.033333;
            }
            return (ushort)(sec * 0.005 * 1e6 /*us/s*/);

        }

        public bool GetEstimatedRangeAndResolution(ref int ResolutionPossible, ref double RangePossible)
        {

            bool returnVal = true;

            int ResChoice, RChoice, VOSChoice, ResChoice2;

            int CResChoice = this.ResolutionChoice;
            // Truncates to an integer, which is harmless because every entry in rangeChoices is
            // whole.
            int target = (int)this.TargetRange;
            double vos = this.VOS;

            if (CResChoice < 100)
            {
                ResChoice = 100;
            }
            else if (CResChoice > 1023)
            {
                ResChoice = 1023;
            }
            else
            {
                ResChoice = CResChoice;
            }

            if (target < 2)
            {
                RChoice = 2;
            }
            else if (target > 100)
            {
                RChoice = 100;
            }
            else
            {
                RChoice = target;
            }

            if (vos < 1375)
            {
                VOSChoice = 1375;
            }
            else if (vos > 1625)
            {
                VOSChoice = 1625;
            }
            else
            {
                VOSChoice = (int)vos;
            }

            // Integer product of the rounded factors. For resolution 1000, range 2 and VOS 1500,
            // this is 131·2·4369/262144 ≈ 4.37, which rounds to 4 and is then raised to 10 below.
            // The largest clamped inputs stay within int.
            int rCell = (int)Math.Round(((((int)Math.Round(131072d / ((double)ResChoice), 0)) * RChoice) * ((int)Math.Round(6.5536e6 / ((double)VOSChoice), 0)) / 262144d), 0);

            if (rCell < 10)
            {
                ResChoice2 = 10;
            }
            else if (rCell > 512)
            {
                ResChoice2 = 512;
            }
            else
            {
                ResChoice2 = rCell;
            }


            // A cell count of 10 gives a sample time of about 6.1035e-6 s.
            double sampleTime = (ResChoice2 * 2.0) * 60.0 / 1.96608E8;

            // Continuing the example, 4/1500/6.1035e-6 ≈ 436.9, which rounds to 437 samples.
            // Recomputing the range from that gives 2.0004, reported as 2. The method always
            // returns true.
            int mpuRangeRequest = (int)Math.Round(RChoice * 2.0 / ((double)VOSChoice) / sampleTime, 0);

            double actualRangeCalc = ((mpuRangeRequest * sampleTime) * VOSChoice) / 2.0;

            ResolutionPossible = mpuRangeRequest;
            RangePossible = (int)Math.Round(actualRangeCalc, 0);
           
            return returnVal;

        }

        public bool CompareTo(QuadProfilerConfiguration config)
        {
            if (config.VOS != VOS)
            {
                return false;
            }
            if (config.PulseLength != PulseLength)
            {
                return false;
            }
            if (config.Sectors != Sectors)
            {
                return false;
            }
            if (config.txPower != txPower)
            {
                return false;
            }
            // If either array is null, the byte check is skipped and the result can still be true.
            // The config argument must not be null.
            if ((config.TVGBytes != null) && (TVGBytes != null))
            {
                if (TVGBytes.Length != config.TVGBytes.Length)
                {
                    return false;
                }
                for (int i = 0; i < TVGBytes.Length; i++)
                {
                    if (config.TVGBytes[i] != TVGBytes[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        public object Clone()
        {
            // The new instance runs the constructor, so its gain, TVG power, range index, TVGArray
            // and other uncopied fields keep their defaults. Only the lines below carry values
            // over, and TVGBytes gets its own array copy.
            QuadProfilerConfiguration conf = new QuadProfilerConfiguration();

            conf.VOS = VOS;
            conf.SectorAngle = SectorAngle;
            conf.PulseLength = PulseLength;
            conf.txPower = txPower;
            conf.TVGBytes = (byte[])TVGBytes.Clone();

            return conf;
        }


    }
}
