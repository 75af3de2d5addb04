/*
 * Arc-shaped gauge whose needle pivots at the bottom centre of the control. Angles are in degrees,
 * with 0 pointing straight up and positive values leaning right. OnPaint spreads five points
 * evenly from MinAngle to MaxAngle on a radius of three quarters of the height, draws a tick at
 * each, labels every other one and joins them with a curve, then draws the needle at NeedleAngle.
 * Only the NeedleAngle setter repaints.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Controls
{
    public class LevelGuage : Control
    {
        double cursorAngle = 0;
        private System.ComponentModel.IContainer components;

        public double NeedleAngle
        {
            get { return cursorAngle; }
            set
            {
                cursorAngle = value;
                Invalidate();
            }
        }

        public double MinAngle { get; set; } = -45;

        public double MaxAngle { get; set; } = 45;
        [System.ComponentModel.Category("Appearance"),
        System.ComponentModel.Description("Needle Color")]
        public Color NeedleColor { get; set; } = Color.Black;

        public LevelGuage()
        {
            InitializeComponent();
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            Pen pen = new Pen(ForeColor);
            Brush textBrush = new SolidBrush(ForeColor);
            Pen cursorPen = new Pen(NeedleColor);
            Font font = new Font("arial", 10f);

            float length = Height * 0.75f;

            Point[] points = new Point[5];

            // Step between the five points, in radians; with the defaults -45 and 45 it is a
            // quarter of 90 degrees, so the points sit at -45, -22.5, 0, 22.5 and 45.
            double angleSpan = (MaxAngle - MinAngle) / 180d * System.Math.PI / (points.Length - 1);

            for (int i = 0; i < points.Length; ++i)
            {
                double pointAngle = (MinAngle / 180d * System.Math.PI) + (angleSpan) * i;

                double sin = System.Math.Sin(pointAngle);
                double cos = System.Math.Cos(pointAngle);

                int pointX = (int)(Width / 2d + sin * length);
                int pointY = (int)(Height - cos * length);

                points[i] = new Point(pointX, pointY);

                // Each tick runs 10 pixels outward along the same radius, and its outer end
                // anchors the label.
                Point textPoint = new Point(
                    (int)(points[i].X + (10d * sin)),
                    (int)(points[i].Y - (10d * cos))
                    );

                g.DrawLine(pen, points[i], textPoint);
                if ((i % 2) == 0)
                {
                    // Only indices 0, 2 and 4 get labels; with the defaults they read -45, 0 and
                    // +45, since the plus is added only above zero.
                    string drawString = ((pointAngle > 0) ? "+" : "") + ((pointAngle / System.Math.PI * 180d)).ToString("0.#");
                    SizeF drawSize = g.MeasureString(drawString, font);

                    g.DrawString(drawString, font, textBrush,
                        textPoint.X - drawSize.Width / 2f, textPoint.Y - drawSize.Height);

                }
            }

            g.DrawCurve(pen, points);

            double cursorCos = System.Math.Cos(cursorAngle / 180d * System.Math.PI);
            double cursorSin = System.Math.Sin(cursorAngle / 180d * System.Math.PI);

            // The needle is not clamped to MinAngle and MaxAngle, so an out-of-range value is
            // drawn beyond the scale.
            g.DrawLine(cursorPen, Width / 2, Height,
                (int)(Width / 2 + cursorSin * length), (int)(Height - cursorCos * length));

            font.Dispose();
            cursorPen.Dispose();
            textBrush.Dispose();
            pen.Dispose();

            base.OnPaint(pe);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
