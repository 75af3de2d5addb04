/*
 * Wraps a length in metres and compares instances by the stored double. == treats two nulls as
 * equal and one null as unequal, and Equals routes through it. GetHashCode hashes the same double,
 * so distances that compare equal hash alike.
 */
using System;

namespace MarineLib
{
    /// <summary>
    /// A length in metres, compared by value.
    /// </summary>
    public class Distance
    {
        private double metres;

        public double TotalMetres
        {
            get { return metres; }
        }

        public Distance(double metres)
        {
            this.metres = metres;
        }

        public static bool operator ==(Distance distance1, Distance distance2)
        {
            if (ReferenceEquals(distance1, distance2))
                return true;
            if (ReferenceEquals(distance1, null) || ReferenceEquals(distance2, null))
                return false;

            // This is an exact comparison with no tolerance, so two lengths that differ only in
            // the last bit of the double are unequal.
            return distance1.metres == distance2.metres;
        }

        public static bool operator !=(Distance distance1, Distance distance2)
        {
            return !(distance1 == distance2);
        }

        public override bool Equals(object obj)
        {
            return this == (obj as Distance);
        }

        public override int GetHashCode()
        {
            return metres.GetHashCode();
        }
    }
}
