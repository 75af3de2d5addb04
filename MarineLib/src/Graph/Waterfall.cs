/*
 * Draws the rows of a 2D waveform array as stacked line traces into a cached bitmap, each row
 * raised by rowStep and, when skewed, shifted right, giving a receding waterfall. DrawGraph paints
 * rows from the last to the first so nearer rows overdraw farther ones, optionally blanking behind
 * each trace with a white polygon, and OnPaint only copies the bitmap. The bitmap is created in
 * OnCreateControl and rebuilt on resize, and SetData, RedrawGraph and the Opaque setter redraw it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib.Graph
{
    public class Waterfall : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Default data of 32 rows by 512 samples until SetData is called.
        /// </summary>
        double[,] waveforms = new double[32, 512];

        public bool Opaque 
        { 
            get { return opaque; }
            set { opaque = value; DrawGraph(); this.Invalidate(); }
        }

        /// <summary>
        /// Changing this or the other plain properties below does not redraw; call RedrawGraph
        /// afterwards.
        /// </summary>
        public double PlotMaximum 
        { 
            get { return plotMaximum; }
            set { plotMaximum = value; }
        }

        public double PlotMinimum 
        { 
            get { return plotMinimum; }
            set { plotMinimum = value; }
        }

        public bool Skewed 
        { 
            get { return skewed; }
            set { skewed = value; }
        }

        public long XAxisMax 
        { 
            get { return xAxisMax; }
            set { xAxisMax = value; }
        }

        public long XAxisMin 
        { 
            get { return xAxisMin; }
            set { xAxisMin = value; }
        }

        private double plotMaximum = 15.0;
        private double plotMinimum = -15.0;

        private long xAxisMin;
        private long xAxisMax = 32;


        private bool opaque = true;
        private bool skewed = true;

        Bitmap bit;

        private System.ComponentModel.IContainer components;

        public Waterfall()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        protected override void OnCreateControl() 
        {
            // At least 1 by 1 so a zero-size control still has a bitmap to draw into.
            bit = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));
            DrawGraph();	
            base.OnCreateControl ();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.bit != null) 
            {
                e.Graphics.DrawImage(bit, 0, 0, this.Width, this.Height);
            }
            base.OnPaint(e);
        }

        /// <summary> 
        /// Don't paint the background (reduces flicker)
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaintBackground (PaintEventArgs e) 
        {
        }

        protected override void OnResize(EventArgs e)
        {
            if (bit != null) 
            {
                bit.Dispose();
            }

            bit = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));

            DrawGraph ();
            this.Invalidate();

            base.OnResize (e);
        }

        public void RedrawGraph()
        {
            DrawGraph();
            this.Invalidate();
        }

        /// <summary>
        /// Copies into a new double array, so the caller's array is not kept.
        /// </summary>
        public void SetData(short[,] data)
        {
            waveforms = new double[data.GetLength(0), data.GetLength(1)];

            for (int i = 0; i < data.GetLength(0); i++) 
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    waveforms[i, j] = data[i, j];
                }
            }

            DrawGraph();
            this.Invalidate();
        }

        /// <summary>
        /// Keeps the caller's array by reference, so later changes to it appear on the next redraw.
        /// </summary>
        public void SetData(double[,] data)
        {
            waveforms = data;

            DrawGraph();
            this.Invalidate();
        }

        private void DrawGraph()
        {
            Graphics gbase = Graphics.FromImage(bit);
            gbase.FillRectangle(Brushes.White, 0, 0, bit.Width, bit.Height);
            gbase.FillRectangle(Brushes.White, 0, 0, bit.Width, bit.Height);
            // A value is drawn value * 100 / yScale pixels above its baseline; with the defaults
            // yScale is 15, so a value of 1 rises about 6.7 pixels.
            double yScale = (this.plotMaximum - this.plotMinimum) / 2;

            // Leaves PlotMaximum - PlotMinimum pixels for the top row's swing; with height 272,
            // the defaults and 32 rows, rowStep is (272 - 30) / 32 = 7.5625 and xOffset is about
            // 3.78 when skewed.
            double rowStep = (bit.Height - (plotMaximum - plotMinimum)) / waveforms.GetLength(0);
            double xOffset = rowStep / 2;

            if (!skewed)
            {
                xOffset = 0;
            }

            // Columns xAxisMin..xAxisMax-1 are drawn, so xAxisMax must not exceed the column count
            // and the range needs at least two columns for DrawLines.
            long len = xAxisMax - XAxisMin;
            double baseline = 0;
            int rowXOffset = 0;

            // The width left after the total skew is spread over those columns.
            double xScale = (bit.Width - (xOffset * waveforms.GetLength(0))) / len;

            Point[] graphpts = new Point[len];
            Point[] polygonPts = new Point[graphpts.Length + 2];

            double step = 255.0 / waveforms.GetLength(0);
            for (int i = waveforms.GetLength(0) - 1; i >= 0; i--)	//Get each beam
            {
                // Row 0 sits at Height + PlotMinimum, 257 with the defaults, and each later row
                // rowStep higher.
                baseline = bit.Height + this.plotMinimum - (rowStep * i);
                rowXOffset = (int)(xOffset * i);

                for (int j = (int)this.xAxisMin; j < this.xAxisMax; j++)	//Get an entire beam (start on the right)
                {
                    graphpts[j - this.xAxisMin] = new Point(rowXOffset + (int)((j - this.xAxisMin) * xScale), (int)(baseline - (this.waveforms[i, j] / (yScale/100.0))));
                }
                if (this.opaque)
                {
                    Array.Copy(graphpts, 0, polygonPts, 1, graphpts.Length);
    
                    // Closing the polygon 50 pixels below the baseline at both ends lets the white
                    // fill hide traces of rows drawn earlier behind this one.
                    polygonPts[0] = new Point(graphpts[0].X, (int)(baseline + 50));
                    polygonPts[polygonPts.Length-1] = new Point(graphpts[graphpts.Length-1].X, (int)(baseline+50));
                    //polygonPts contains the points for the line and needs to be filled in

                    gbase.FillPolygon(Brushes.White, polygonPts);
                }

                // Green and blue rise with the row index in steps of 255 / rows: row 0 is black
                // and, for 32 rows, row 31 is (0, 247, 247).
                Pen c = new System.Drawing.Pen(Color.FromArgb(0, (int)(i * step), (int)(i * step)));
                gbase.DrawLines(c, graphpts);
                c.Dispose();

            }

            gbase.Dispose();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            // The bitmap is released here.
            if (bit != null) 
            {
                bit.Dispose();
                bit = null;
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Waterfall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "Waterfall";
            this.Size = new System.Drawing.Size(568, 272);
            this.ResumeLayout(false);
        }
        #endregion

    }
}
