/*
 * Plots one or more numeric sample arrays as colored polylines over a grid with axis lines and
 * scale labels. It also draws a marker and a value label at the sample under the mouse pointer.
 * The UpdateData overloads turn input into double arrays and request a repaint. OnPaint then draws
 * into an off-screen bitmap in a fixed order: grid, axes, curves with their markers, and finally a
 * single copy to the screen. The two Axis objects supply the value range. The four margins set the
 * pixel rectangle, and the grid, the axes and the curves all derive their pixel scales from these
 * same values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace MarineLib.Graph
{
	public class AScan : Control
	{
        private Axis xAxis;
        private Axis yAxis;
        /// <summary>
        /// Last pointer position inside the horizontal plot band. OnPaint turns its X into a sample
        /// index for the marker.
        /// </summary>
        private Point mouseLocation;
        /// <summary>
        /// One entry per curve, drawn in list order. Entries 0, 1 and 2 are stroked red, blue and
        /// green.
        /// </summary>
        private List<double[]> dataArrays;

        public int TopMargin { get; set; } = 20;
		public int BottomMargin { get; set; } = 20;
		public int LeftMargin { get; set; } = 50;
		public int RightMargin { get; set; } = 20;
        /// <summary>
        /// Values below 1 are stored as 1, so the divisor in the per-cell width xAxis.Range /
        /// gridXCells is never zero.
        /// </summary>
        public int GridXCells {
            get {
                return gridXCells;
            }

            set {
                if (value < 1) {
                    gridXCells = 1;
                    return;
                }
                gridXCells = value;
            }
        }

        /// <summary>
        /// Kept at 1 or more, like GridXCells, because ySize divides by it.
        /// </summary>
        public int GridYCells {
            get {
                return gridYCells;
            }

            set {
                if (value < 1) {
                    gridYCells = 1;
                    return;
                }
                gridYCells = value;
            }
        }

        private int gridXCells = 20;
		private int gridYCells = 10;

		public bool ShowXScale { get; set; } = true;
		public bool ShowYScale { get; set; } = true;
		/// <summary>
		/// These forward to the shared Axis objects and do not call Invalidate, so a change shows
		/// at the next paint.
		/// </summary>
		public double XAxisMax { get { return xAxis.Max; } set { xAxis.Max = value;  } }
        public double XAxisMin { get { return xAxis.Min; } set { xAxis.Min = value; } }
		public double YAxisMax { get { return yAxis.Max; } set { yAxis.Max = value;  } }
        public double YAxisMin { get { return yAxis.Min; } set { yAxis.Min = value; } }
		public int FontSize { get; set; } = 10;



		private System.ComponentModel.IContainer components;

        public AScan() {
            InitializeComponent();
            // Default view is 0..10 horizontally and -2..2 vertically until the caller sets other
            // bounds.
            xAxis = new Axis(0, 10);
            yAxis = new Axis(-2, 2);

            dataArrays = new List<double[]>();
        }


        /// <summary>
        /// Positions left of LeftMargin or right of the plot area are ignored, so the marker stays
        /// on the last in-band sample. A repaint is requested only when the point actually moved.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            if (e.Location.X >= LeftMargin &&
               e.Location.X <= Width-1-RightMargin)
            {
                if (e.Location.X != mouseLocation.X ||
                    e.Location.Y != mouseLocation.Y)
                {
                    mouseLocation = e.Location;
                    Invalidate();
                }
            }
            base.OnMouseMove(e);
        }
		

        /// <summary>
        /// Sets both bounds without repainting or checking their order; all pixel scales divide by
        /// the resulting Range.
        /// </summary>
        public void SetXAxis(double min, double max) {
            xAxis.Min = min;
            xAxis.Max = max;
        }

        public void SetYAxis(double min, double max) {
            yAxis.Min = min;
            yAxis.Max = max;
        }

        /// <summary>
        /// Replaces every curve with a single one. Each element goes through Convert.ChangeType to
        /// double, so any IConvertible numeric type works.
        /// </summary>
        public void UpdateData<T>(T[] data) where T : IConvertible {
            dataArrays.Clear();


            double[] newData = new double[data.Length];

            for (int i = 0; i < data.Length; i++) {
                newData[i] = (double)Convert.ChangeType(data[i], typeof(double));
            }

            dataArrays.Add(newData);
            Invalidate();
        }

        /// <summary>
        /// Keeps the caller's list by reference rather than copying it. A later call to an array
        /// overload clears that same list.
        /// </summary>
        public void UpdateData(List<double[]> data) {
            dataArrays = data;
            Invalidate();
        }

        /// <summary>
        /// Replaces every curve with two: data1 becomes entry 0 (red) and data2 entry 1 (blue). The
        /// two arrays may differ in length.
        /// </summary>
        public void UpdateData<T>(T[] data1, T[] data2) where T : IConvertible {
            dataArrays.Clear();
            
            double[] newData = new double[data1.Length];

            for (int i = 0; i < data1.Length; i++) {
                newData[i] = (double)System.Convert.ChangeType(data1[i], typeof(double));
            }
            dataArrays.Add(newData);

            newData = new double[data2.Length];
            for (int i = 0; i < data2.Length; i++) {
                newData[i] = (double)Convert.ChangeType(data2[i], typeof(double));
            }
            dataArrays.Add(newData);

            Invalidate();
        }
        

		/// <summary>
		/// Everything is drawn into a fresh bitmap and copied at the end, so the screen never shows
		/// a half-drawn frame.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe) {
			Bitmap buffer = new Bitmap(Width, Height);
			Graphics g = Graphics.FromImage(buffer);

			Graphics wg = pe.Graphics;
			g.Clear(Color.White);


			RectangleF size = this.Bounds;
			// Pixels per y unit. For example, with Height 200, margins 20+20 and range -2..2:
			// (199-40)/4 = 39.75.
			double yVal = (size.Height - 1 - (TopMargin + BottomMargin)) / yAxis.Range;


			// Calc grid size
			double xSize = xAxis.Range / gridXCells;
			double ySize = yAxis.Range / gridYCells;

			// Draw grid
			this.DrawGrid(ref g);
			// Draw axis
			this.DrawAxis(ref g);


            // mouse pointer
            // calculate x interval
            double xInterval = xAxis.Range / (Width-(LeftMargin+RightMargin));
            // Maps the pointer X to an offset from the left margin in x-axis units. For example,
            // with Width 400, margins 50+20 and range 10: xInterval = 10/330, and a pointer at
            // X=215 gives xx = 165*10/330 = 5.
            double xx = (mouseLocation.X - LeftMargin) * xInterval;


			// Draw data
			if (dataArrays != null ) {
                for (int i = 0; i < dataArrays.Count; i++) {
                    
                    // Turns that offset into a sample index for this curve. For example, with 100
                    // samples and range 10: scalar = 10, and xx = 5 gives arrIndex 50.
                    double scalar = (double)dataArrays[i].Length / xAxis.Range;
                    int arrIndex = (int)(scalar * xx);

                    double[] data = dataArrays[i];
                    // Samples are spread evenly across the plot width by their index alone.
                    // xAxis.Min and xAxis.Max do not shift the curve horizontally.
                    double xVal = ((double)size.Width - 1 - (LeftMargin + RightMargin)) / (double)data.Length;
                    Point[] curvePoints = new Point[data.Length];

                    // The vertical mapping puts yAxis.Min on the bottom margin line. For example,
                    // value 0 with yVal 39.75 and Height 200 gives 179 - 2*39.75 = 99.5, truncated
                    // to 99. Coordinates that fall outside the control are pulled to its edge.
                    for (int index = 0; index < data.Length; index++) {
                        curvePoints[index].X = (int)(LeftMargin + ((index) * xVal));
                        curvePoints[index].Y = (int)(((double)size.Height - 1 - BottomMargin) - ((-yAxis.Min + data[index]) * yVal));

                        // If invalid, clamp to boundaries
                        if (curvePoints[index].X > Width) {
                            curvePoints[index].X = Width - 1;
                        }
                        else if (curvePoints[index].X < 0) {
                            curvePoints[index].X = 0;
                        }

                        if (curvePoints[index].Y > Height) {
                            curvePoints[index].Y = Height - 1;
                        }
                        else if (curvePoints[index].Y < 0) {
                            curvePoints[index].Y = 0;
                        }
                    }


                    // DrawLines needs at least two points, so a curve with zero or one sample is
                    // not stroked.
                    if (curvePoints.Length > 1) {
                        if (i == 0) {
                            g.DrawLines(Pens.Red, curvePoints);
                        }
                        else if (i == 1) {
                            g.DrawLines(Pens.Blue, curvePoints);
                        }
                        else if (i == 2) {
                            g.DrawLines(Pens.Green, curvePoints);
                        }
                        else {
                            g.DrawLines(Pens.White, curvePoints);
                        }

                       
                    }


                    // did find such index in the data array
                    if (arrIndex < data.Length && arrIndex >= 0) {

                        // The marker uses the same index-to-pixel mapping as the curve, so the 5×5
                        // square centers on the drawn sample.
                        int pointX = (int)(LeftMargin + ((arrIndex) * xVal));
                        int pointY = (int)(((double)size.Height - 1 - BottomMargin) - ((-yAxis.Min + data[arrIndex]) * yVal));

                        g.DrawRectangle(Pens.Red, pointX-2, pointY-2, 5, 5);
                        // The label's x value spreads the samples over the axis range. For
                        // example, range 0..10 with 100 samples and arrIndex 50 gives 10/99*50 ≈
                        // 5.051.
                        string s = "(" + (xAxis.Min + (xAxis.Range / (data.Length - 1) * arrIndex)).ToString("0.###") + ", " + data[arrIndex].ToString("0.##") + ")";
                        using (Font f = new Font("Arial", FontSize)) {
                            // If mouse label slides too far right, move it to left
                            SizeF mouseLabelSize = g.MeasureString(s, f);
                            // If the label would run past the right edge, it is drawn to the left
                            // of the point instead; it always sits above the point.
                            if (Width < pointX + mouseLabelSize.Width) {
                                g.DrawString(s, f, Brushes.Black, pointX - mouseLabelSize.Width, pointY - mouseLabelSize.Height);
                            }
                            else {
                                g.DrawString(s, f, Brushes.Black, pointX, pointY-mouseLabelSize.Height);
                            }
                        }
                    }
                }
			}
			// The disposes follow the copy because the buffer must stay alive until it is drawn.
			wg.DrawImageUnscaled(buffer, 0, 0);
			g.Dispose();
			buffer.Dispose();
		}

		/// <summary>
		/// Left empty: OnPaint fills the whole client area from the bitmap, so the default erase
		/// would only add flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent) {
		}

		/// <summary>
		/// Every scale depends on Width and Height, so a resize must redraw.
		/// </summary>
		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			Invalidate();
		}

		/// <summary>
		/// Draws gridXCells+1 vertical and gridYCells+1 horizontal light lines, so both borders of
		/// the plot area are included.
		/// </summary>
		private void DrawGrid(ref Graphics g) {
			// Calc scale
			RectangleF size = this.Bounds;
			// Pixels per axis unit; times the cell size, this gives the pixel step per line. For
			// example, Width 400 gives 329/10 = 32.9 px per unit, and 20 cells of 0.5 units gives
			// 16.45 px per step.
			double xVal = ((size.Width - 1) - (LeftMargin + RightMargin)) / xAxis.Range;
			double yVal = ((size.Height - 1) - (TopMargin + BottomMargin)) / yAxis.Range;

			// Calc grid size
			double xSize = xAxis.Range / gridXCells;
			double ySize = yAxis.Range / gridYCells;

			// Vertical grid lines
			for (int i = 0; i <= gridXCells; i++) {
				g.DrawLine(Pens.LightGray, new Point((int)(LeftMargin + (i * xSize * xVal)), (int)(size.Height - 1 - BottomMargin)), new Point((int)((LeftMargin) + (i * xSize * xVal)), TopMargin));
			}

			// Horizontal grid lines
			for (int i = 0; i <= gridYCells; i++) {
				g.DrawLine(Pens.LightGray, new Point(LeftMargin, (int)((size.Height - 1 - BottomMargin) - (i * ySize * yVal))), new Point((int)(size.Width - 1 - RightMargin), (int)((size.Height - 1 - BottomMargin) - (i * ySize * yVal))));
			}
		}

		/// <summary>
		/// Draws X and Y axis
		/// </summary>
		/// <param name="g"></param>
		private void DrawAxis(ref Graphics g) {
			// Calc scale
			RectangleF size = this.Bounds;
			double xVal = ((size.Width - 1) - (LeftMargin + RightMargin)) / xAxis.Range;
			double yVal = ((size.Height - 1) - (TopMargin + BottomMargin)) / yAxis.Range;

			// Calc grid size
			double xSize = xAxis.Range / gridXCells;
			double ySize = yAxis.Range / gridYCells;


			// Draw x axis
			if (yAxis.Min <= 0 && yAxis.Max >= 0) {
				// Drawn only when zero is inside the y range. Adding Min*yVal to the bottom line
				// lands on value 0: with Min -2 and yVal 39.75, that is 179 - 79.5 = 99.5.
				g.DrawLine(Pens.Black, new Point(LeftMargin, (int)((size.Height - 1 - BottomMargin) + yAxis.Min * yVal)), new Point((int)(size.Width - 1 - RightMargin), (int)((size.Height - 1 - BottomMargin) + yAxis.Min * yVal)));
			}

			// Draw y axis
			if (xAxis.Min <= 0 && xAxis.Max >= 0) {
				// Drawn only when zero is inside the x range, at LeftMargin shifted right by -Min
				// pixels-per-unit. With Min 0 it coincides with the left margin.
				g.DrawLine(Pens.Black, new Point((int)(LeftMargin - xAxis.Min * xVal), (int)(size.Height - 1 - BottomMargin)), new Point((int)(LeftMargin - xAxis.Min * xVal), TopMargin));
			}



			using (Font f = new Font("Arial", FontSize)) {

				// Draw x axis labels
				if (ShowXScale == true) {
					// Labels go on every second grid line, starting at the minimum, and are
					// centered horizontally under the line in the bottom margin.
					for (int i = 0; i <= gridXCells; i += 2) {
						double ValueX;
						// x-axis 0-(xRange)
						ValueX = (i * xSize) + xAxis.Min;

						String s = ValueX.ToString("0.#");
						SizeF AxisSizeX = g.MeasureString(s, f);
						// Draw label
						g.DrawString(s, f, Brushes.Black, (int)(LeftMargin + (i * xSize * xVal) - (AxisSizeX.Width / 2)), (int)(size.Height - BottomMargin));
					}
				}

				// Draw y axis labels
				if (ShowYScale == true) {
					for (int i = 0; i <= gridYCells; i += 2) {
						double ValueY;

						// y-axis -(yrange) - yrange/2 - 0
						ValueY = (i * ySize) + yAxis.Min;

						String s = ValueY.ToString("0.#");
						SizeF AxisSizeY = g.MeasureString(s, f);
						// Each y label ends 5 px left of the plot area and is centered vertically
						// on its grid line.
						g.DrawString(s, f, Brushes.Black, (int)(LeftMargin - (AxisSizeY.Width + 5)), (int)(size.Height - (BottomMargin + (i * ySize * yVal)) - (AxisSizeY.Height / 2)));
					}
				}
			}
        }



        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }
    }

    /// <summary>
    /// A plain min/max pair. Range is Max - Min, recomputed on every read, so it always reflects
    /// the current bounds.
    /// </summary>
    public class Axis {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Range { get { return Max - Min; } }

        public Axis(double min, double max) {
            Min = min;
            Max = max;
        }
    }

}
