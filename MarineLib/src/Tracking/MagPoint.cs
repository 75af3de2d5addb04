/*
 * Integer x, y point with an intensity. Adding two points sums their coordinates and keeps the
 * higher intensity.
 */
using System;
using System.Linq;

namespace MarineLib.Tracking
{
    class MagPoint
    {
        #region Variables
        private int x;
        private int y;
        private int intensity;
        #endregion Variables

        #region Properties
        public int X { get { return x;} set { x = value; } }
        public int Y { get { return y;} set { y = value; } }
        public int Intensity { get { return intensity; } set { intensity = value; } }
        #endregion Properties

        public MagPoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public MagPoint(int x, int y, int intensity)
            : this(x, y)
        {
            this.intensity = intensity;
        }

        #region Operators
        public static MagPoint operator +(MagPoint mag1, MagPoint mag2)
        {
            // For example, (1, 2, 5) + (3, 4, 7) gives (4, 6, 7). A null operand throws when its
            // field is read.
            return new MagPoint(mag1.x + mag2.x, mag1.y + mag2.y, Math.Max(mag1.intensity, mag2.intensity));
        }
        #endregion Operators
    }
}
