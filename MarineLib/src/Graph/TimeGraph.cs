/*
 * Holds the data the scrolling graphs plot: read-only value and timestamp pairs, stamped with a
 * DateTime or a plain double, and graph objects that group such pairs with a line colour.
 * SysTimestampedGraph keeps a growable list filled by AddPoint, and the graph controls read its
 * Points and LineColour on each paint. DTimestampedGraph wraps an array supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MarineLib.Graph {
    [Serializable]
    public struct SysTimestampDouble {
        public double Value { get; }
        public DateTime TimeStamp { get; }

        public SysTimestampDouble(double value, DateTime timestamp) {
            Value = value;
            TimeStamp = timestamp;
        }
    }

    public struct DTimestampDouble {
        public double Value { get; }
        public double Timestamp { get; }

        public DTimestampDouble(double value, double timestamp) {
            Value = value;
            Timestamp = timestamp;
        }
    }

    [Serializable]
    public class SysTimestampedGraph {
        private List<SysTimestampDouble> points;
        private Color colour;

        #region "Properties"
        public Color LineColour {
            get {
                return colour;
            }
            set {
                colour = value;
            }
        }

        /// <summary>
        /// Returns the live list, so callers' edits appear on the next paint of any graph control
        /// holding this object.
        /// </summary>
        public List<SysTimestampDouble> Points {
            get {
                return points;
            }
        }
        #endregion

        public SysTimestampedGraph() {
            points = new List<SysTimestampDouble>();

            colour = Color.Red;
        }

        /// <summary>
        /// Appends at the end; the scrolling graphs read backwards from the end, so timestamps
        /// should be added in rising order.
        /// </summary>
        public void AddPoint(double value, DateTime timestamp) {
            points.Add(new SysTimestampDouble(value, timestamp));
        }
    }

    [Serializable]
    public class DTimestampedGraph {
        [NonSerialized]
        private DTimestampDouble[] points;
        private Color colour;

        #region "Properties"
        public Color Colour {
            get {
                return colour;
            }
            set {
                colour = value;
            }
        }

        public DTimestampDouble[] Points {
            get {
                return points;
            }
        }
        #endregion

        public DTimestampedGraph(DTimestampDouble[] points) {
            this.points = points;
        }
    }
}
