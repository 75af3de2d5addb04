#region
using System.Drawing;
#endregion

namespace MarineLib.Data.Processing
{
    /// <summary>
    /// A node of a signal-processing graph. Position is a fraction of the graph size.
    /// </summary>
    public interface SPNode
    {
        PointF Position { get; set; }

        void Draw(Graphics g, int graphWidth, int graphHeight);

        bool SelectNodeByPosition(Point point, int graphWidth, int graphHeight);
    }
}
