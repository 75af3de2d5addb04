/*
 * Edits a 256-entry gain table through up to 10 control points: Neville interpolation through the
 * points fills tvgArray, clamped to 0..255, and OnPaint draws the table as a line with the points
 * as red squares. The mouse handlers select a point within 4 pixels on press, drag it while held,
 * and offer Add or Remove on right release; each edit recomputes the table and repaints, and
 * GraphModified fires after a non-right release or a menu action. Plot x is the table index and
 * plot y the 0..255 value, scaled into the area right of and above the 25-pixel margin; the Axis
 * ranges only change label text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace MarineLib.Graph
{
	public class TVGCtrl : System.Windows.Forms.Control
	{
		#region Events
		public event EventHandler GraphModified;
		protected virtual void OnGraphModified()
		{
			// Copying to a local keeps the null check and the call on the same delegate if a
			// handler is removed in between.
			EventHandler graphModified = GraphModified;
			if (graphModified != null)
				graphModified(this, EventArgs.Empty);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Returns the live list; editing it directly does not rebuild tvgArray until SetPoints or
		/// a mouse or menu edit recalculates.
		/// </summary>
		public List<Point> Points
		{
			get { return points; }
		}
		/// <summary>
		/// The control's own array, refilled in place on every recalculation.
		/// </summary>
		public byte[] TvgArray
		{
			get { return tvgArray; }
		}
		public string XAxisLabel
		{
			get { return xAxisLabel; }
			set { xAxisLabel = value; }
		}
		public string YAxisLabel
		{
			get { return yAxisLabel; }
			set { yAxisLabel = value; }
		}
		#endregion
				
		int margin = 25;
		#region Data
		List<Point>		points = new List<Point>();
		#endregion
		#region UI Parameters
		int				pointSize = 8;
		/// <summary>
		/// Index into points of the point under the cursor at mouse down, or -1 for none.
		/// </summary>
		int				selectedPoint = -1;
		#endregion
		#region Labels
		string			xAxisLabel = "Time(ms)";
		string			yAxisLabel = "Gain(dB)";
		Axis			xAxis = new Axis(0, 256);
		Axis			yAxis = new Axis(0, 40);
		#endregion

		NevilleInterpolation nevilleInterpolation;
		bool mouseDown;
		byte[] tvgArray;

		private System.ComponentModel.IContainer components;

		public TVGCtrl()
		{
			InitializeComponent();
			
			BackColor = Color.White;

			// Fixed at 256 entries; painting and hit testing divide by this length, and by 256 for
			// values.
			tvgArray = new byte[256];

			nevilleInterpolation = new NevilleInterpolation();
			// With no points yet this fills every entry with 255.
			CalculateInterpolation();

			DoubleBuffered = true;
		}

		/// <summary>
		/// OnPaint
		/// </summary>
		/// <param name="pe"></param>
		protected override void OnPaint(PaintEventArgs pe)
		{
			Graphics graphics = pe.Graphics;
			#region Colours and pens
			Brush brushBackColor = new SolidBrush(BackColor);
			Pen penForeColor = new Pen(ForeColor);
			Brush brushForeColor = new SolidBrush(ForeColor);
			#endregion
						
			graphics.FillRectangle(brushBackColor, 0, 0, Width, Height);

			#region TVG Graph
			Point[] points = new Point[tvgArray.Length];
			// Pixels per table entry across and per unit of value upward; Width 281 and Height 281
			// with margin 25 give 1 pixel each.
			float widthScale = ((float)Width - (float)margin) / tvgArray.Length;
			float heightScale = ((float)Height - (float)margin) / 256;
			
			for (int i = 0; i < points.Length; i++)
			{
				points[i] = new Point((int)(i * widthScale) + margin, Height - (int)(tvgArray[i] * heightScale) - margin);
			}
			
			graphics.DrawLines(Pens.Orange, points);
			#endregion
			
			#region Selected Points

			// Squares are centred on each control point, mapped with the same scales as the curve.
			for(int i = 0; i < this.points.Count; i++)
				graphics.DrawRectangle(Pens.Red, margin + this.points[i].X * widthScale - pointSize / 2, 
					Height - (this.points[i].Y * heightScale + pointSize / 2 + margin), pointSize, pointSize);

			#endregion

			#region Axes
			graphics.DrawLine(penForeColor, margin, Height - margin, Width, Height - margin);
			graphics.DrawLine(penForeColor, margin, Height - margin, margin, 0);

			#region Axes Labels			
			Font fontLabels = new Font("Arial", 12);
			SizeF stringSize = graphics.MeasureString(xAxisLabel, fontLabels);

			//X axis Label
			graphics.DrawString(xAxisLabel, fontLabels, brushForeColor, 
				(Width - margin - stringSize.Width) / 2, Height - margin);

			//Y Axis - minimum
			stringSize = graphics.MeasureString(yAxis.Min.ToString(), fontLabels);
			graphics.DrawString(yAxis.Min.ToString(), fontLabels, brushForeColor,
				margin - stringSize.Width, Height - stringSize.Height - margin);

			//Y Axis - maximum
			stringSize = graphics.MeasureString(yAxis.Max.ToString(), fontLabels);
			graphics.DrawString(yAxis.Max.ToString(), fontLabels, brushForeColor,
				margin - stringSize.Width, 0);
			

			//X axis - minimum
			graphics.DrawString(xAxis.Min.ToString(), fontLabels, brushForeColor,
				margin, Height - margin);
			
			//X axis - maximum
			stringSize = graphics.MeasureString(xAxis.Max.ToString(), fontLabels);
			graphics.DrawString(xAxis.Max.ToString(), fontLabels, brushForeColor,
				Width - stringSize.Width, Height - margin);
						
			stringSize = graphics.MeasureString(yAxisLabel, fontLabels);
			float translateX = margin - stringSize.Height / 2;
			float translateY = Height / 2 - margin;
			// Translating, rotating 270 degrees and translating back turns the drawing about
			// (translateX, translateY), so the y label reads bottom to top.
			graphics.TranslateTransform(translateX, translateY);
			graphics.RotateTransform(270);
			graphics.TranslateTransform(-translateX, -translateY);
			
			graphics.DrawString(yAxisLabel, fontLabels, brushForeColor, 
				(margin - stringSize.Height - stringSize.Width) / 2, (Height - stringSize.Height) / 2 - margin);

			fontLabels.Dispose();
			#endregion
			#endregion

			#region Resource Cleanup
			penForeColor.Dispose();
			brushForeColor.Dispose();
			brushBackColor.Dispose();
			#endregion

			base.OnPaint(pe);
		}

		/// <summary>
		/// OnPaintBackground
		/// Prevents flickering
		/// </summary>
		/// <param name="pevent"></param>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}

		#region Methods
		/// <summary>
		/// SetPoints
		/// </summary>
		/// <param name="points"></param>
		public void SetPoints(List<Point> points)
		{
			// Keeps the caller's list rather than a copy, so later drags and menu edits change
			// that list.
			this.points = points;
			CalculateInterpolation();
		}

		/// <summary>
		/// SetXAxis
		/// </summary>
		/// <param name="min"></param>
		/// <param name="max"></param>
		public void SetXAxis(double min, double max)
		{
			// Only the label values change; point mapping stays the same and no repaint is
			// requested.
			this.xAxis.Min = min;
			this.xAxis.Max = max;
		}

		/// <summary>
		/// SetYAxis
		/// </summary>
		/// <param name="min"></param>
		/// <param name="max"></param>
		public void SetYAxis(double min, double max)
		{
			this.yAxis.Min = min;
			this.yAxis.Max = max;
		}
		#endregion
				
		#region Private methods
		/// <summary>
		/// CalculateInterpolation
		/// </summary>
		private void CalculateInterpolation()
		{
			// The curve is sampled at x = i + 1, so entry 0 holds the value at x 1. Values are
			// clamped to 0..255 and otherwise truncated: -3.2 gives 0, 300 gives 255 and 100.7
			// gives 100. An empty list gives 255 throughout.
			if (this.points.Count > 0)
			{
				nevilleInterpolation.Points = points.ToArray();
				for (int i = 0; i < tvgArray.Length; i++)
				{
					float y = nevilleInterpolation.CalculateY(i + 1);
					if (y < 0)
					{
						tvgArray[i] = 0;
					}
					else if (y > 255)
					{
						tvgArray[i] = 255;
					}
					else
					{
						tvgArray[i] = (byte)y;
					}
				}
			}
			else
			{
				for (int i = 0; i < tvgArray.Length; i++)
				{
					tvgArray[i] = 255;
				}
			}
		}

		/// <summary>
		/// CalculateTVGArray
		/// </summary>
		/// <param name="tvgPoints"></param>
		/// <returns></returns>
		public static byte[] CalculateTVGArray(List<Point> tvgPoints)
		{
			// Same calculation as CalculateInterpolation but into a new array, usable without a
			// control.
			byte[] tvgArray = new byte[256];

			if(tvgPoints.Count > 0)
			{
				NevilleInterpolation nevilleInterpolation = new NevilleInterpolation();
				nevilleInterpolation.Points = tvgPoints.ToArray();
				for(int i = 0; i < tvgArray.Length; i++)
				{
					float y = nevilleInterpolation.CalculateY(i + 1);
					if (y < 0)
					{
						tvgArray[i] = 0;
					}
					else if (y > 255)
					{
						tvgArray[i] = 255;
					}
					else
					{
						tvgArray[i] = (byte)y;
					}
				}
			}
			else
			{
				for(int i = 0; i < tvgArray.Length; i++)
				{
					tvgArray[i] = 255;
				}
			}

			return tvgArray;
		}

		#region Mouse
		/// <summary>
		/// OnMouseDown
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			// The mouseDown flag makes a second press before release keep the current selection.
			if(!mouseDown)
			{
				// Cursor position in graph pixels from the axes' corner at (margin, Height -
				// margin); a point is hit when both distances are within pointSize / 2, which is 4
				// pixels, and the first hit wins.
				float widthScale = ((float)Width - (float)margin) / tvgArray.Length;
				float heightScale = ((float)Height - (float)margin) / 256;
				int graphX = e.X - margin;
				int graphY = Height - (e.Y + margin);

				selectedPoint = -1;
				for (int i = 0; i < points.Count; i++)
				{
					if (Math.Abs(points[i].X * widthScale - graphX) <= pointSize / 2)
					{
						if (Math.Abs(points[i].Y * heightScale - graphY) <= pointSize / 2)
						{
							selectedPoint = i;
							break;
						}
					}
				}

				mouseDown = true;
			}
		
			base.OnMouseDown(e);
		}

		private Point rightClickPosition;
		/// <summary>
		/// OnMouseUp
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Right)
			{
				// Remove Point is offered only when the press selected a point; the release
				// position is kept so Add Point can place the new point there.
				ContextMenu contextMenu = new ContextMenu();
				contextMenu.MenuItems.Add("Add Point", new EventHandler(OnMenuClick));
				if(selectedPoint != -1)
				{
					contextMenu.MenuItems.Add("Remove Point", new EventHandler(OnMenuClick));
				}

				rightClickPosition = e.Location;

				contextMenu.Show(this, e.Location);
			}
            else
            {
                // Any other button ends a drag and reports the edit, even when nothing moved.
                selectedPoint = -1;
                OnGraphModified();
            }
			
			mouseDown = false;

			base.OnMouseUp(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (mouseDown)
			{
				if (selectedPoint >= 0)
				{                    
                    // The point follows the cursor only inside the plot area, converted back to
                    // graph units with the same scales; the table and view update live while
                    // GraphModified waits for release.
                    if(e.X >= margin && e.X < Width && e.Y >= 0 && e.Y < (Height - margin))
                    {
					    float widthScale = ((float)Width - (float)margin) / tvgArray.Length;
					    float heightScale = ((float)Height - (float)margin) / 256;

					    // With scales of 1 and margin 25 on a 281-pixel-high control, a cursor at
					    // (125, 156) becomes point (100, 100).
					    points[selectedPoint] = new Point((int)((e.X - margin) / widthScale), (int)((Height - (e.Y + margin)) / heightScale));

					    CalculateInterpolation();

					    Invalidate();
                    }
				}
			}
			
			base.OnMouseMove(e);
		}
		#endregion

		/// <summary>
		/// OnMenuClick
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OnMenuClick(object sender, EventArgs e)
		{
			// Actions are chosen by menu text, so these strings must match the ones added in
			// OnMouseUp.
			string action = ((MenuItem)sender).Text;

			// At 10 points Add Point does nothing beyond the reset below.
			if(action == "Add Point" && points.Count < 10)
			{
				float widthScale = ((float)Width - (float)margin) / tvgArray.Length;
				float heightScale = ((float)Height - (float)margin) / 256;

				points.Add(new Point((int)((rightClickPosition.X - margin) / widthScale), (int)((Height - (rightClickPosition.Y + margin)) / heightScale)));
				CalculateInterpolation();
                OnGraphModified();
            }
			else if(action == "Remove Point")
			{
				if(selectedPoint >= 0 && selectedPoint < points.Count)
				{
					points.RemoveAt(selectedPoint);
				}
				CalculateInterpolation();
                OnGraphModified();
			}

            // Selection is cleared after every menu action, including an add refused at the limit.
            selectedPoint = -1;
			CalculateInterpolation();
			
			Invalidate();
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
    }
}
