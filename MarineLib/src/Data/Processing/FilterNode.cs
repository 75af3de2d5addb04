/*
 * Graph node with the same layout and hit testing as the arithmetic node but painted white: a
 * fixed 200-by-200-pixel square centred on Position, which is a fraction of the graph size scaled
 * at each call.
 */
#region
using System.Drawing;
#endregion

namespace MarineLib.Data.Processing
{
    internal class FilterNode : SPNode
    {
        private int width = 200;
        private int height = 200;
        private PointF position;
        public int Height
        {
            get { return height; }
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

        public void Draw(Graphics g, int graphWidth, int graphHeight)
        {
            Point centre = new Point((int)(position.X * graphWidth), (int)(position.Y * graphHeight));
            int halfW = width / 2;
            int halfH = height / 2;
            // Both sizes are even, so halving loses nothing and the square is exactly centred.
            Rectangle rect = new Rectangle(centre.X - halfW, centre.Y - halfH, width, height);
            g.FillRectangle(Brushes.White, rect);
            g.DrawRectangle(Pens.Black, rect);
        }

        public bool SelectNodeByPosition(Point point, int graphWidth, int graphHeight)
        {
            Point centre = new Point((int)(position.X * graphWidth), (int)(position.Y * graphHeight));
            int halfW = width / 2;
            int halfH = height / 2;

            // The test uses the same centre and half sizes as Draw, so any point inside or on the
            // drawn square returns true.
            if (point.X >= centre.X - halfW && point.X <= centre.X + halfW &&
                point.Y >= centre.Y - halfH && point.Y <= centre.Y + halfH)
            {
                return true;
            }

            return false;
        }

        public FilterNode()
        {

        }
    }
}
