/*
 * Groups MagPoints into one obstacle and, on request, finds which of them lie nearest to and
 * farthest from a reference point. Points arrive through addPoint. ClosestPoint and FarthestPoint
 * stay null until CalculateClosestAndFarthest has run on a non-empty list.
 */
using System;
using System.Collections.Generic;

namespace MarineLib.Tracking
{
    class Obstacle
    {
        #region Variables
        private List<MagPoint> pointList;
        private MagPoint closestPoint;
        private MagPoint farthestPoint;
        private MagPoint leftMostPoint;
        private MagPoint rightMostPoint;
        #endregion Variables

        #region Properties
        public int ID { get; set; }
        public MagPoint ClosestPoint { get { return closestPoint; } }
        public MagPoint FarthestPoint { get { return farthestPoint; } }
        public MagPoint LeftMostPoint { get { return leftMostPoint; } }
        public MagPoint RightMostPoint { get { return rightMostPoint; } }
        public int NumberOfPoints { get { return pointList.Count; } }
        #endregion Properties

        #region Constructor
        public Obstacle()
        {
            pointList = new List<MagPoint>();
        }
        #endregion Constructor

        #region Methods
        public void addPoint(MagPoint point)
        {
            pointList.Add(point);
        }

        /// <summary>
        /// Compares squared distances, which rank the same as true distances without a square root.
        /// On a tie the earlier point is kept. An empty list leaves both previous results
        /// untouched. For reference point (0, 0) and points (3, 4), (1, 1), (6, 8), the results are
        /// (1, 1) at 2 and (6, 8) at 100.
        /// </summary>
        public void CalculateClosestAndFarthest(MagPoint point)
        {
            if (pointList.Count > 0)
            {
                closestPoint = pointList[0];
                farthestPoint = pointList[0];
                double closestDistance = Math.Pow(pointList[0].X - point.X, 2) + Math.Pow(pointList[0].Y - point.Y, 2);
                double farthestDistance = closestDistance;

                foreach (MagPoint mp in pointList)
                {
                    double distance = Math.Pow(mp.X - point.X, 2) + Math.Pow(mp.Y - point.Y, 2);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestPoint = mp;
                    }
                    else if (distance > farthestDistance)
                    {
                        farthestDistance = distance;
                        farthestPoint = mp;
                    }
                }
            }
        }
        #endregion Methods
    }
}
