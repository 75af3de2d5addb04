using System.Linq;
using System.Drawing;

namespace MarineLib.Tracking
{
    // A target is a grouping of SwathPoints that are above a threshold and are adjacent to each other
    public class Target
    {
        #region Variables
        private long id;

        // Bounding box of the target
        private Rectangle rect;

        // Number of SwathPoints in the target
        private int size;

        // Age of the target (number of tracking frames it has existed for)
        private long age;

        // The SwathPoint closest to the boat on a straight line to the centre
        private SwathPoint shallowestPoint;

        // The point in the centre of the target
        private SwathPoint centre;
        
        // The distance the target moved from the last frame to this one
        private double movedLast;

        // The distance the target has moved from the first frame it was in
        private Point movedTotal;

        // An "index" signifying how well two targets match, 0 representing a perfect match
        private double matchIndex;

        // THe point on the target closest to the boat
        private SwathPoint closestPoint;
        #endregion Variables

        #region Properties
        public long Age { get { return age; } set { age = value; } }
        public SwathPoint Centre { get { return centre; } set { centre = value; } }
        public SwathPoint ClosestPoint { get { return closestPoint; } set { closestPoint = value; } }
        public long ID { get { return id; } set { id = value; } }
        public double MatchIndex { get { return matchIndex; } set { matchIndex = value; } }
        public double MovedLast { get { return movedLast; } }
        public Point MovedTotal { get { return movedTotal; } }
        /// <summary>
        /// X and Width run along sectors, and Y and Height along range cells, as FindTargets fills
        /// them.
        /// </summary>
        public Rectangle Rect { get { return rect; } set { rect = value; } }
        /// <summary>
        /// When set by FindTargets, this is the point count of the group and is above
        /// minTargetSize.
        /// </summary>
        public int Size { get { return size; } set { size = value; } }
        #endregion Properties

        #region Constructors
        // Default Constructor
        public Target()
        {
            // The SwathPoint and Point members start as new values rather than null, so Centre and
            // ClosestPoint can be read before anything assigns them.
            id = 0;
            rect = new Rectangle();
            size = 0;
            age = 0;
            shallowestPoint = new SwathPoint();
            centre = new SwathPoint();
            movedLast = 0;
            movedTotal = new Point();
            // A default MatchIndex of 0 reads as a perfect match until a real one is computed.
            matchIndex = 0;
            closestPoint = new SwathPoint();
        }
        #endregion Constructors
    }
}
