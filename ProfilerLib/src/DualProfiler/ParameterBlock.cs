/*
 * Holds the nine acquisition settings of a profiler device and checks values as they are assigned
 * through the properties. Each range-checked setter throws ArgumentOutOfRangeException before
 * storing a value that is out of range. No constructor sets the fields, so a new block holds
 * zeros, and the TxPulse, SampleInterval, Samples and SweepArc setters would refuse zero.
 * Equality, hashing, cloning and text output read the nine fields directly and never go through
 * the properties.
 */
namespace ProfilerLib.DualProfiler
{
    using System;
    using System.Text;

    public class ParameterBlock : ICloneable
    {
        /// <summary>
        /// Backing fields are in the same order as the properties, and each starts at zero.
        /// </summary>
        private byte txPulse;
        private byte mutePulse;
        private ushort preActiveDelay;
        private byte sampleInterval;
        private ushort samples;
        private byte sweepArc;
        private byte tiltStep;
        private byte rotateStep;
        private byte headOffset;
       
        public byte TxPulse
        {
            get
            {
                return this.txPulse;
            }
            set
            {
                // Zero is the only value rejected here, since a byte cannot exceed 255. When the
                // exception is thrown, the stored value stays as it was.
                if (value == 0)
                {
                    throw new ArgumentOutOfRangeException("TxPulse", "Should be in the range 1-255");
                }
                else
                {
                    this.txPulse = value;
                }
            }
        }

        public byte MutePulse
        {
            get
            {
                return this.mutePulse;
            }
            // Any byte is accepted, because no range check is made.
            set
            {
                    this.mutePulse = value;
            }
        }

        public ushort PreActiveDelay
        {
            get
            {
                return this.preActiveDelay;
            }
            // Every ushort from 0 to 65535 is stored unchanged.
            set
            {
                    this.preActiveDelay = value;
            }
        }

        public byte SampleInterval
        {
            get
            {
                return this.sampleInterval;
            }
            set
            {
                // As with TxPulse, only zero is refused.
                if (value == 0)
                {
                    throw new ArgumentOutOfRangeException("sampleInterval", "Should be in the range 1-255");
                }
                else
                {
                    this.sampleInterval = value;
                }
            }
        }
        
        public ushort Samples
        {
            get
            {
                return this.samples;
            }
            set
            {
                // Both ends are checked, so 1000 is stored but 0 and 1001 throw.
                if (value == 0 || value > 1000)
                {
                    throw new ArgumentOutOfRangeException("Samples", "Should be in the range 1-1000");
                }
                else
                {
                    this.samples = value;
                }
            }
        }

        public byte SweepArc
        {
            get
            {
                return this.sweepArc;
            }
            set
            {
                // Accepts 1 through 200, so a byte from 201 to 255 throws.
                if (value == 0 || value > 200)
                {
                    throw new ArgumentOutOfRangeException("SweepArc", "Should be in the range 1-200");
                }
                else
                {
                    this.sweepArc = value;
                }
            }
        }

        public byte TiltStep
        {
            get
            {
                return this.tiltStep;
            }
            set
            {
                // Zero is allowed here, unlike TxPulse, while 11 and above throw.
                if (value > 10)
                {
                    throw new ArgumentOutOfRangeException("TiltStep", "Should be in the range 0-10");
                }
                else
                {
                    this.tiltStep = value;
                }
            }
        }

        public byte RotateStep
        {
            get
            {
                return this.rotateStep;
            }
            set
            {
                // Same 0 to 10 range as TiltStep.
                if (value > 10)
                {
                    throw new ArgumentOutOfRangeException("RotateStep", "Should be in the range 0-10");
                }
                else
                {
                    this.rotateStep = value;
                }
            }
        }

        public byte HeadOffset
        {
            get
            {
                return this.headOffset;
            }
            set
            {
                // Same 0 to 10 range as TiltStep and RotateStep.
                if (value > 10)
                {
                    throw new ArgumentOutOfRangeException("HeadOffset", "Should be in the range 0-10");
                }
                else
                {
                    this.headOffset = value;
                }
            }
        }

        /// <summary>
        /// Returns false for null or any other type. Otherwise it defers to the == operator, which
        /// compares all nine fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ParameterBlock && this == (ParameterBlock)obj;
        }

        /// <summary>
        /// XOR of each field's hash. For byte and ushort that hash is the value itself, so blocks
        /// equal under == get equal hashes. Unequal blocks can collide: TxPulse 3 with MutePulse 3
        /// cancels to 0, just as 5 with 5 does.
        /// </summary>
        public override int GetHashCode()
        {
            return this.txPulse.GetHashCode() ^ this.mutePulse.GetHashCode() ^ this.preActiveDelay.GetHashCode() ^ this.sampleInterval.GetHashCode() ^ this.samples.GetHashCode() ^ this.sweepArc.GetHashCode() ^ this.tiltStep.GetHashCode() ^ this.rotateStep.GetHashCode() ^ this.headOffset.GetHashCode();
        }

        /// <summary>
        /// Fields are read straight from both operands, so each must be non-null. Two references to
        /// the same object compare equal.
        /// </summary>
        public static bool operator ==(ParameterBlock a, ParameterBlock b)
        {
            return a.txPulse == b.txPulse && a.mutePulse == b.mutePulse && a.preActiveDelay == b.preActiveDelay && a.sampleInterval == b.sampleInterval && a.samples == b.samples && a.sweepArc == b.sweepArc && a.tiltStep == b.tiltStep && a.rotateStep == b.rotateStep && a.headOffset == b.headOffset;
        }

        public static bool operator !=(ParameterBlock a, ParameterBlock b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Copies the fields directly rather than through the setters, so a block still holding
        /// zeros clones without throwing. All fields are value types, so the copy shares no state
        /// with the original.
        /// </summary>
        public object Clone()
        {
            ParameterBlock param = new ParameterBlock();
            param.txPulse = this.txPulse;
            param.mutePulse = this.mutePulse;
            param.preActiveDelay = this.preActiveDelay;
            param.sampleInterval = this.sampleInterval;
            param.samples = this.samples;
            param.sweepArc = this.sweepArc;
            param.tiltStep = this.tiltStep;
            param.rotateStep = this.rotateStep;
            param.headOffset = this.headOffset;
            return param;
        }


        /// <summary>
        /// Writes one "Name value" line per field in declaration order, for example "Samples 500".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TxPulse " + this.txPulse.ToString());
            sb.AppendLine("MutePulse " + this.mutePulse.ToString());
            sb.AppendLine("PreActiveDelay " + this.preActiveDelay.ToString());
            sb.AppendLine("SampleInterval " + this.sampleInterval.ToString());
            sb.AppendLine("Samples " + this.samples.ToString());
            sb.AppendLine("SweepArc " + this.sweepArc.ToString());
            sb.AppendLine("TiltStep " + this.tiltStep.ToString());
            sb.AppendLine("RotateStep " + this.rotateStep.ToString());
            // Append rather than AppendLine, so the returned text has no trailing newline.
            sb.Append("HeadOffset " + this.headOffset.ToString());
            return sb.ToString();
        }
    }
}
