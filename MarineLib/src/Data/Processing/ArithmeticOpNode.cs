/*
 * Graph node drawn as a fixed 200-by-200-pixel blue square with a black outline, centred on
 * Position. Position is a fraction of the graph's size, so Draw and SelectNodeByPosition scale it
 * by the width and height they are given, while the square itself does not scale. It also holds
 * two other nodes as InputNode1 and InputNode2.
 */
#region
using System.Drawing;
#endregion

namespace MarineLib.Data.Processing
{
    internal class ArithmeticOpNode : SPNode
    {

        private int width = 200;
        private int height = 200;
        protected SPNode inputNode1;
        protected SPNode inputNode2;
        private PointF position;

        public int Height
        {
            get { return height; }
        }

        public SPNode InputNode1
        {
            get { return inputNode1; }
            set
            {
                inputNode1 = value;
            }
        }
        public SPNode InputNode2
        {
            get { return inputNode2; }
            set
            {
                inputNode2 = value;
            }
        }
        public PointF Position
        {
            get { return position; }
            set { position = value; }
        }
        public int Width
        {
            get { return width; }
        }

        public ArithmeticOpNode()
        {
        }
        public void Draw(Graphics g, int graphWidth, int graphHeight)
        {
            // Position (0.5, 0.5) in an 800×600 graph puts the centre at (400, 300) and the square
            // from (300, 200) to (500, 400).
            Point centre = new Point((int)(position.X * graphWidth), (int)(position.Y * graphHeight));
            int halfW = width / 2;
            int halfH = height / 2;
            Rectangle rect = new Rectangle(centre.X - halfW, centre.Y - halfH, width, height);
            g.FillRectangle(Brushes.Blue, rect);
            g.DrawRectangle(Pens.Black, rect);
        }

        public bool SelectNodeByPosition(Point point, int graphWidth, int graphHeight)
        {
            Point centre = new Point((int)(position.X * graphWidth), (int)(position.Y * graphHeight));
            int halfW = width / 2;
            int halfH = height / 2;

            // Edges count as hits, so a point on the outline selects the node.
            if (point.X >= centre.X - halfW && point.X <= centre.X + halfW &&
                point.Y >= centre.Y - halfH && point.Y <= centre.Y + halfH)
            {
                return true;
            }

            return false;
        }
    }
}
