/*
 * Draws a scrolling strip chart of timestamped values in which the right edge of the plot is the
 * current time and the x axis counts seconds back from it. A timer invalidates the control once
 * per second, and each paint measures every point's age against DateTime.Now, so the traces move
 * left even when no new data arrives. OnPaint renders into an off-screen bitmap: DrawGrid and
 * DrawAxis lay down the grid, axis lines and labels, then each graph in GraphList is mapped to
 * pixels and joined with lines before the bitmap is copied to the screen. All three drawing
 * methods derive their pixel scales from the current size, the margins and the two Axis objects,
 * so property changes take effect at the next paint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib.Graph {
    public class ScrollingSysTimeGraph : Control {
        private int topMargin=20;
        private int bottomMargin=20;
        private int leftMargin = 50;
        private int rightMargin = 20;
        private int gridXCells=20;
        private int gridYCells=10;
        private bool showXScale=true;
        private bool showYScale=true;
        private int fontSize=10;
        /// <summary>
        /// X values are seconds relative to the paint time, negative in the past; points at least
        /// -xAxis.Min seconds old are not drawn.
        /// </summary>
        private Axis xAxis;
        private Axis yAxis;
        private System.Timers.Timer timer;
        /// <summary>
        /// Read only in the constructor, so it sets the repaint period once.
        /// </summary>
        private float updateRate=1.0f; // Secs
        private List<SysTimestampedGraph> graphList;

        /// <remarks>
        /// Required designer variable.
        /// </remarks>
        private System.ComponentModel.IContainer components;

        #region "Properties"
        /// <summary>
        /// The setter does not invalidate; a new list shows up at the next timer-driven repaint.
        /// </summary>
        public List<SysTimestampedGraph> GraphList {
            get {
                return graphList;
            }
            set {
                graphList = value;
            }
        }

        public int BottomMargin {
            get {
                return bottomMargin;
            }
            set {
                bottomMargin = value;
            }
        }

        public int FontSize {
            get {
                return fontSize;
            }
            set {
                fontSize = value;
            }
        }

        /// <summary>
        /// Values below 1, including zero and negatives, are stored as 1, so the grid always has at
        /// least one cell.
        /// </summary>
        public int GridXCells {
            get {
                return gridXCells;
            }
            set {
                if (value < 1) {
                    gridXCells = 1;
                }
                else { 
                    gridXCells = value;                
                }
            }
        }

        public int GridYCells {
            get {
                return gridYCells;
            }
            set {
                if (value < 1) {
                    gridYCells = 1;
                }
                else {
                    gridYCells = value;
                }
            }
        }

        public int LeftMargin {
            get {
                return leftMargin;
            }
            set {
                leftMargin = value;
            }
        }

        public int RightMargin {
            get {
                return rightMargin;
            }
            set {
                rightMargin = value;
            }
        }

        public bool ShowXScale {
            get {
                return showXScale;
            }
            set {
                showXScale = value;
            }
        }

        public bool ShowYScale {
            get {
                return showYScale;
            }
            set {
                showYScale = value;
            }
        }

        public int TopMargin {
            get {
                return topMargin;
            }
            set {
                topMargin = value;
            }
        }

        /// <summary>
        /// The axis properties write straight into the Axis objects without invalidating; the next
        /// timer tick repaints with them.
        /// </summary>
        public double XAxisMax {
            get { 
                return xAxis.Max;
            }
            set {
                xAxis.Max = value;
            }
        }

        public double XAxisMin {
            get {
                return xAxis.Min;
            }
            set {
                xAxis.Min = value;
            }
        }

        public double YAxisMax {
            get {
                return yAxis.Max;
            }
            set {
                yAxis.Max = value;
            }
        }

        public double YAxisMin {
            get {
                return yAxis.Min;
            }
            set {
                yAxis.Min = value;
            }
        }
        #endregion


        public ScrollingSysTimeGraph() {
            // This call is required by the designer
            InitializeComponent();

            this.DoubleBuffered = true;

            xAxis = new Axis(-60, 0);
            yAxis = new Axis(0, 100);
            graphList = new List<SysTimestampedGraph>();

            timer = new System.Timers.Timer();
            // The timer interval is in milliseconds, so a rate of 1.0 s gives 1000 ms between
            // repaints.
            timer.Interval = updateRate*1000;
            // Ticks run on this control's thread, where it may be invalidated.
            timer.SynchronizingObject = this;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // Only a repaint is requested; because point ages are computed from DateTime.Now
            // inside OnPaint, this alone makes the traces scroll.
            Invalidate();
        }

        /// <remarks>
        /// Override the default OnPaint event with this one to draw the graph when required
        /// </remarks>
        /// <param name="pe"></param>
        protected override void OnPaint(PaintEventArgs pe) {
            Bitmap backgroundBitmap;
            Graphics backgroundGraphics, panelGraphics;

            // Captured once so every point of every graph is aged against the same instant in this
            // paint.
            DateTime timeNow = DateTime.Now;

            backgroundBitmap = new Bitmap(Width, Height);
            backgroundGraphics = Graphics.FromImage(backgroundBitmap);
            panelGraphics = pe.Graphics;

            // Draw the background, which will be a cleared square
            backgroundGraphics.Clear(Color.White);

            // Read constants
            RectangleF bounds = Bounds;
            // Pixels per y unit: plot height between the margins over the y range. Example: height
            // 320, margins 20 and 20, range 100 give 280 / 100 = 2.8; a value of 50 with yAxis.Min
            // 0 then lands at y = 320 - 20 - 140 = 160.
            double heightAdjust = (bounds.Height - (topMargin + bottomMargin)) / yAxis.Range;
            // Pixels per second along x. Example: width 670, margins 50 and 20, range 60 give 600
            // / 60 = 10 px per second.
            double widthAdjust = (bounds.Width - (leftMargin + rightMargin)) / xAxis.Range;
            double xStep = xAxis.Range / gridXCells;
            double yStep = yAxis.Range / gridYCells;
            
            // Draw the graph
            DrawGrid(ref backgroundGraphics);
            // The grid goes down first and the axes over it, so the black lines stay visible where
            // they meet; the traces are drawn on top of both.
            DrawAxis(ref backgroundGraphics);

            if (graphList != null) {
                for (int g=0; g<graphList.Count; g++) {
                    if (graphList[g] != null) {
                        Color lineClr = graphList[g].LineColour;
                        List<Point> graphPoints = new List<Point>();
                        SysTimestampedGraph graph = graphList[g];

                        if (graph.Points.Count > 0) {
                            // Walks from the end of the list backwards and stops at the first
                            // point outside the window, which picks out exactly the in-window
                            // points only if Points is in ascending timestamp order.
                            for (int i=graph.Points.Count-1; i>=0; i--) {
                                DateTime pointTstamp = graph.Points[i].TimeStamp;
                                TimeSpan diffTstamp = timeNow.Subtract(pointTstamp);

                                double diffSecs = diffTstamp.TotalSeconds;

                                // -xAxis.Min is the window length in seconds; with a minimum of
                                // -60, any point 60 s or older ends the walk.
                                if (diffSecs >= -xAxis.Min) {
                                    break;
                                }
                                else {
                                    // Age 0 lands at the right plot edge and older points move
                                    // left. Example: width 670, rightMargin 20 and 10 px per
                                    // second put a point 15 s old at x = 670 - (20 + 150) = 500.
                                    // In y, subtracting yAxis.Min lifts the minimum to the
                                    // bottom edge.
                                    graphPoints.Add(new Point((int)(Width - (rightMargin + diffSecs * widthAdjust)),
                                        (int)(bounds.Height - bottomMargin - (-yAxis.Min + graph.Points[i].Value) * heightAdjust)));
                                }                            
                            }
                        }

                        // Draw the graph
                        if (graphPoints.Count > 1) {
                            // Reached only with two or more points, so a trace with a single point
                            // in the window draws nothing; each trace gets its own pen in its
                            // LineColour, freed right after drawing.
                            Pen graphPen = new Pen(lineClr);
                            Point[] gPoints = graphPoints.ToArray();

                            backgroundGraphics.DrawLines(graphPen, gPoints);

                            graphPen.Dispose();
                        }
                    }                
                }
            }

            // Draw over the Panel's graphics
            panelGraphics.DrawImageUnscaled(backgroundBitmap, 0, 0);

            // The bitmap and its Graphics are created on every paint, so both are released once
            // the copy is done.
            backgroundGraphics.Dispose();
            backgroundBitmap.Dispose();

            base.OnPaint(pe);
        }

        /// <remarks>
        /// Full backscreen painting is done in OnPaint for double buffering
        /// </remarks>
        /// <param name="pevent"></param>
        protected override void OnPaintBackground(PaintEventArgs pevent) {
            // Do nothing
        }

        /// <remarks>
        /// Redraw graph on size change
        /// </remarks>
        /// <param name="e"></param>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);

            // Redraw the graph
            this.Invalidate();
        }

        #region "Graph Drawing Functions"
        /// <summary>
        /// Create a grid pattern on the graph based on user defined cells
        /// </summary>
        /// <param name="g"></param>
        private void DrawGrid(ref Graphics g) {
            RectangleF bounds = Bounds;
            double widthAdjust = (bounds.Width - (leftMargin + rightMargin)) / xAxis.Range;
            double heightAdjust = (bounds.Height - (topMargin + bottomMargin)) / yAxis.Range;
            double xStep = xAxis.Range / gridXCells;
            double yStep = yAxis.Range / gridYCells;

            // xStep * widthAdjust is the plot width over gridXCells, so gridXCells + 1 lines span
            // the plot; with a 600 px plot and 20 cells they fall every 30 px from x = 50 to 650.
            for (int i=0; i<=gridXCells; i++) {
                g.DrawLine(Pens.LightGray, new Point((int)(leftMargin + i * xStep * widthAdjust), (int)(bounds.Height - bottomMargin)),
                    new Point((int)(leftMargin + i * xStep * widthAdjust), topMargin));
            }

            // Horizontal lines rise from the bottom plot edge in steps of plot height over
            // gridYCells; 280 px and 10 cells give 28 px.
            for (int i=0; i<=gridYCells; i++) {
                g.DrawLine(Pens.LightGray, new Point(leftMargin, (int)(bounds.Height - bottomMargin - (i * yStep * heightAdjust))),
                    new Point((int)(bounds.Width - rightMargin), (int)(bounds.Height - bottomMargin - (i * yStep * heightAdjust))));                        
            }
        }

        /// <summary>
        /// Draw a black axis where X=0 and Y=0 are in range
        /// </summary>
        /// <param name="g"></param>
        private void DrawAxis(ref Graphics g) {
            RectangleF bounds = Bounds;
            double widthAdjust = (bounds.Width - (leftMargin + rightMargin)) / xAxis.Range;
            double heightAdjust = (bounds.Height - (topMargin + bottomMargin)) / yAxis.Range;
            double xStep = xAxis.Range / gridXCells;
            double yStep = yAxis.Range / gridYCells;

            // The zero line sits -yAxis.Min * heightAdjust above the bottom plot edge; with a
            // minimum of -50 at 2.8 px per unit it is 140 px up.
            if (yAxis.Min <= 0 && yAxis.Max >= 0) {
                g.DrawLine(Pens.Black, new Point(leftMargin, (int)(bounds.Height - bottomMargin + (yAxis.Min*heightAdjust))),
                    new Point((int)(bounds.Width - rightMargin), (int)(bounds.Height - bottomMargin + (yAxis.Min * heightAdjust))));
            }

            // The zero-seconds line sits -xAxis.Min * widthAdjust right of leftMargin; with a
            // minimum of -60 at 10 px per second that is x = 650, the right plot edge where age 0
            // is drawn.
            if (xAxis.Min <= 0 && xAxis.Max >= 0) {
                g.DrawLine(Pens.Black, new Point((int)(leftMargin - (xAxis.Min * widthAdjust)), (int)(bounds.Height - bottomMargin)),
                    new Point((int)(leftMargin - (xAxis.Min * widthAdjust)), topMargin));
            }

            using (Font gridFont = new Font("Arial", fontSize)) {
                // Draw X-axis scale -> alternate values to fit into window
                if (showXScale) {            
                    // Labels go on every second grid line; with a minimum of -60 and a 3 s step
                    // they read -60, -54 and so on, formatted with at most one decimal and centred
                    // under their line.
                    for (int i=0; i<=gridXCells; i = i+2) {
                        double xVal = i * xStep + xAxis.Min;
                        string xStr = xVal.ToString("0.#");
                        SizeF xStrSize = g.MeasureString(xStr, gridFont);
                        g.DrawString(xStr, gridFont, Brushes.Black, (int)(leftMargin + i * xStep * widthAdjust - xStrSize.Width/2), (int)(bounds.Height - bottomMargin));                
                    }
                }

                // Draw Y-axis scale -> alternat values to fit into the window
                if (showYScale) {
                    // Y labels are right-aligned 5 px left of the plot and centred on their line;
                    // a minimum of 0 with step 10 gives 0, 20, 40 and up.
                    for (int i=0; i<=gridYCells; i=i+2) {
                        double yVal = i * yStep + yAxis.Min;
                        string yStr = yVal.ToString("0.#");
                        SizeF yStrSize = g.MeasureString(yStr, gridFont);

                        g.DrawString(yStr, gridFont, Brushes.Black, (int)(leftMargin - (yStrSize.Width+5)), (int)(bounds.Height - (bottomMargin + i*yStep*heightAdjust + yStrSize.Height/2)));
                    }
                }
            }
        }

        #endregion


        #region "Component Designer generated code"
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            // The timer is not added to components, so it is released here on its own.
            if (disposing) {
                timer.Dispose();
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
