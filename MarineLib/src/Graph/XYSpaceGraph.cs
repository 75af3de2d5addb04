using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using MarineLib.Palette;

namespace MarineLib.Graph {
    /// <summary>
    /// Plots points across a ground range centred on the middle of the control, from -groundRange
    /// at the left to +groundRange at the right, and downward to depth. Points are optionally
    /// coloured through the palette by magnitude.
    /// </summary>
    public class XYSpaceGraph : Control {
        private PointF[] pointArray;
        private ushort[] magnitudeArray;

        private double groundRange=100.0;
        private double depth=100.0;

        private int xGridCells=10;
        private int yGridCells=5;

        private float pointSize=2;

        private BasePalette palette;

        /// <remarks>
        /// Required designer variable.
        /// </remarks>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Write-only. It must be non-null whenever magnitudes are set, since each point's colour
        /// is looked up through it.
        /// </summary>
        public BasePalette Palette {
            set {
                this.palette = value;
            }
        }

        public XYSpaceGraph() {
            // This call is required by the designer
            InitializeComponent();

            BackColor = Color.Black;
            ForeColor = Color.White;
            DoubleBuffered = true;

            palette = new BasePalette();
        }

        protected override void OnPaint(PaintEventArgs pe) {
            Graphics g = pe.Graphics;
            Brush backBrush = new SolidBrush(BackColor);
            Pen axisPen = new Pen(ForeColor, 3);
            Pen gridPen = new Pen(Color.Gray, 1);
            Brush pointBrush = new SolidBrush(Color.Red);
            Font font = new Font("Arial", 8);
            Brush textBrush = new SolidBrush(ForeColor);

            g.FillRectangle(backBrush, 0, 0, Width, Height);

            // Pixels per metre. Example: width 400 with groundRange 100 gives 2 px/m, and height
            // 300 with depth 100 gives 3 px/m down. Both ranges must be non-zero.
            float xRatio = (float)(Width / (groundRange * 2));
            float yRatio = (float)(Height / depth);
            float xStep = Width / (float)xGridCells;
            float yStep = Height / (float)yGridCells;

            // The leftmost label is drawn here because the loop below starts at 1 and skips both
            // edge lines.
            g.DrawString((-groundRange).ToString() + "m", font, textBrush, 0, 0);    

            // X and Y Gridlines are equally spaced
            float xGridStep = (float)((groundRange / xGridCells) * 2);
            // Each cell spans 2 * groundRange / xGridCells metres, so the defaults label 20 m
            // steps from -80m to 80m.
            for (int i = 1; i<xGridCells; i++) {
                float x = xStep * i;

                g.DrawLine(gridPen, x, 0, x, Height);
                g.DrawString((-groundRange + xGridStep * i).ToString() + "m", font, textBrush, x, 0);
            }

            float yGridStep = (float)(depth / yGridCells);
            for (int i=1; i<yGridCells; i++) {
                float y = yStep * i;

                g.DrawLine(gridPen, 0, y, Width, y);
                // Depth labels are negative and sit on the centre line, e.g. -20m and -40m for
                // depth 100 and 5 cells.
                g.DrawString((-yGridStep * i).ToString() + "m", font, textBrush, Width/2.0f, y);
            }

            // Draw the Degree Axis
            g.DrawLine(axisPen, 0, 0, Width, 0);
            g.DrawLine(axisPen, Width / 2.0f, 0, Width / 2.0f, Height);

            // Draw the Points as Pixels
            if (pointArray != null) {
                if (magnitudeArray != null) {
                    // magnitudeArray is indexed by point index, so it must be at least as long as
                    // pointArray.
                    for (int i=0; i<pointArray.Length; i++) {
                        Brush mBrush = new SolidBrush(Color.FromArgb(this.palette.GetColourInt(magnitudeArray[i])));

                        // Y is negated so negative values map downward. Example: X -50 and Y -25
                        // with the ratios above give (99, 75). The -1 centres the 2 px square on X
                        // = 0.
                        float xx = (Width / 2.0f - 1) + xRatio * pointArray[i].X;   // X-axis
                        float yy = -yRatio * pointArray[i].Y;                       // Y-axis

                        g.FillRectangle(mBrush, xx, yy, pointSize, pointSize);

                        mBrush.Dispose();
                    }
                }
                else {
                    for (int i = 0; i < pointArray.Length; i++) {
                        float xx = (Width / 2.0f - 1) + xRatio * pointArray[i].X;   // X-axis
                        float yy = -yRatio * pointArray[i].Y;                       // Y-axis

                        g.FillRectangle(pointBrush, xx, yy, pointSize, pointSize);
                    }
                }
            }

            // Dispose of Objects
            textBrush.Dispose();
            font.Dispose();
            pointBrush.Dispose();
            gridPen.Dispose();
            axisPen.Dispose();
            backBrush.Dispose();

            base.OnPaint(pe);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent) {
            // Paint in the OnPaint Event for Double Buffering
        }

        protected override void OnResize(EventArgs e) {
            Invalidate();
            base.OnResize(e);
        }

        /// <summary>
        /// Draws the array of *y and [x] pairs
        /// Points are assumed to be already mapped to the correct ctf
        /// </summary>
        /// <param name="pointArray"></param>
        public void SetPoints(PointF[] pointArray, double displayGroundRange, double displayDepth) {
            this.groundRange = displayGroundRange;
            this.depth = displayDepth;
            // Stores the caller's array without copying and clears magnitudes, so every point
            // draws in red.
            this.pointArray = pointArray;
            this.magnitudeArray = null;

            Invalidate();
        }

        /// <summary>
        /// Draws the array of *y and [x] pairs which can be shaded depending on their
        /// magnitude value
        /// Points are assumed to be already mapped to the correct ctf
        /// </summary>
        /// <param name="pointArray"></param>
        /// <param name="magnitudeArray"></param>
        public void SetPoints(PointF[] pointArray, ushort[] magnitudeArray, double displayGroundRange, double displayDepth) {
            this.groundRange = displayGroundRange;
            this.depth = displayDepth;
            // Both arrays are cloned, so the caller may reuse its buffers after this returns.
            // Neither array may be null.
            this.pointArray = (PointF[])pointArray.Clone();
            this.magnitudeArray = (ushort[])magnitudeArray.Clone();

            Invalidate();
        }


        #region "Component Designer generated code"
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
