/*
 * Holds a list of Obstacles. CreateObstacle starts a new one from a single MagPoint and appends
 * it. Obstacles returns the live list, so a caller's changes show up in Count.
 */
using System.Collections.Generic;

namespace MarineLib.Tracking
{
    class ObstacleList
    {
        #region Variables
        private List<Obstacle> obstacleList;
        #endregion Variables

        #region Properties
        public int Count { get { return obstacleList.Count; } }
        public List<Obstacle> Obstacles { get { return obstacleList; } }
        #endregion Properties

        #region Constructor
        public ObstacleList()
        {
            obstacleList = new List<Obstacle>();
        }
        #endregion Constructor

        #region Methods
        private void CreateObstacle(MagPoint point)
        {
            Obstacle newObstacle = new Obstacle();
            newObstacle.addPoint(point);
            obstacleList.Add(newObstacle);
        }
        #endregion Methods
    }
}
