/*
 * Shows a scrolling history of pings: each SetPoints call adds one row at the top of a fixed
 * 300-row bitmap and shifts older rows down, and OnPaint stretches that bitmap over the control.
 * Copies of each row's points and magnitudes are kept, capped at the same 300, so OnResize can
 * rebuild the bitmap at the new width through RedrawBitmap. A point's X across
 * -groundRange..+groundRange picks its pixel column and its magnitude picks the colour through the
 * palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MarineLib.Palette;

namespace MarineLib.Graph
{
    public class ScrollingSideScanDisplay : Control
    {
        Bitmap bitmap;
        /// <summary>
        /// Bitmap height and history length in rows; the bitmap keeps this height whatever the
        /// control height is.
        /// </summary>
        int sections = 300;

        public BasePalette Palette { set { palette = value; } }

        List<PointF[]> pointArrayList;
        List<ushort[]> magnitudeArrayList;
        double groundRange = 10;
        private BasePalette palette;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Nearest neighbour keeps single pixels sharp when the bitmap is stretched in OnPaint.
        /// </summary>
        InterpolationMode interpolationMode = InterpolationMode.NearestNeighbor;

        public ScrollingSideScanDisplay()
        {
            InitializeComponent();			

            // Starting width until the first resize, which replaces it with a bitmap as wide as
            // the control.
            Bitmap newBitmap = new Bitmap(1080, sections);

            Graphics g = Graphics.FromImage(newBitmap);
            g.FillRectangle(Brushes.Black, 0, 0, 1080, sections);
            g.Dispose();

            this.bitmap = newBitmap;

            pointArrayList = new List<PointF[]>();
            magnitudeArrayList = new List<ushort[]>();

            this.palette = new BasePalette();

            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics graph = pe.Graphics;

            if (bitmap != null)
            {
                graph.InterpolationMode = interpolationMode;
                graph.DrawImage(bitmap, new Rectangle(0, 0, Width, Height));
            }

            base.OnPaint(pe);
        }

        /// <summary>
        /// Left empty because OnPaint covers the whole client area with the bitmap.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnResize(EventArgs e)
        {
            if (Width > 0 && Height > 0)
            {
                if (bitmap != null)
                {
                    // Not cleared here: RedrawBitmap fills it black and replays the stored rows.
                    Bitmap newBitmap = new Bitmap(Width, sections);

                    bitmap.Dispose();
                    bitmap = null;

                    this.bitmap = newBitmap;

                    RedrawBitmap();
                }
                else
                {
                    Bitmap newBitmap = new Bitmap(Width, sections);

                    Graphics g = Graphics.FromImage(newBitmap);
                    g.FillRectangle(Brushes.Black, 0, 0, newBitmap.Width, sections);
                    g.Dispose();

                    this.bitmap = newBitmap;
                }
            }

            Invalidate();

            base.OnResize(e);
        }

        /// <summary>
        /// Stores copies of both arrays, so callers may reuse them. magnitudeArray needs at least
        /// as many entries as pointArray because both are read at index i. History is trimmed even
        /// while no bitmap exists, so a later resize can still replay it.
        /// </summary>
        public void SetPoints(PointF[] pointArray, ushort[] magnitudeArray, double displayGroundRange)
        {
            groundRange = displayGroundRange;                

            pointArrayList.Add((PointF[])pointArray.Clone());

            while (pointArrayList.Count > sections)
            {
                pointArrayList.RemoveAt(0);
            }

            magnitudeArrayList.Add((ushort[])magnitudeArray.Clone());

            while (magnitudeArrayList.Count > sections)
            {
                magnitudeArrayList.RemoveAt(0);
            }

            if (bitmap == null)
            {
                return;
            }	

            // Builds the next frame in a new bitmap: row 0 is cleared black, then rows 0..Height-2
            // of the old frame are copied one row down and the bottom row drops off.
            Bitmap newBitmap = new Bitmap(bitmap.Width, bitmap.Height);
            Graphics graph = Graphics.FromImage(newBitmap);
            graph.InterpolationMode = interpolationMode;

            //Clear
            graph.FillRectangle(Brushes.Black, 0, 0, newBitmap.Width, 1);
            //Scroll
            graph.DrawImage(bitmap, new Rectangle(0, 1, newBitmap.Width, newBitmap.Height - 1), 0, 0, bitmap.Width, bitmap.Height - 1, GraphicsUnit.Pixel);

            graph.Dispose();

            // Records the strongest magnitude drawn in each column of this row, so when several
            // points share a pixel the largest wins; a magnitude of 0 is never drawn.
            ushort[] maxValues = new ushort[newBitmap.Width];

            // Maps X from -groundRange..+groundRange onto the full width; with width 1080 and
            // groundRange 10, xScale is 54 and X = -5 lands at 540 - 270 = 270.
            float xScale = (float)(newBitmap.Width / (groundRange * 2));
            
            for(int i = 0; i < pointArray.Length; i++)
            {
                int x = (int)(newBitmap.Width / 2.0 + xScale * pointArray[i].X);                    

                if (x >= 0 && x < newBitmap.Width && maxValues[x] < magnitudeArray[i])
                {						
                    newBitmap.SetPixel(x, 0, Color.FromArgb(this.palette.GetColourInt(magnitudeArray[i])));
                    maxValues[x] = magnitudeArray[i];	
                }
            }

            bitmap.Dispose();
            bitmap = null;

            this.bitmap = newBitmap;

            Invalidate();
        }

        /// <summary>
        /// Replays history with the newest row at row 0, k counting back from the end of the list,
        /// and applies the current groundRange to every row.
        /// </summary>
        private void RedrawBitmap()
        {
            if (bitmap != null)
            {
                Graphics g = Graphics.FromImage(bitmap);
                g.FillRectangle(Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
                g.Dispose();

                ushort[] maxValues;

                float xScale = (float)(bitmap.Width / (groundRange * 2));
                
                for (int h = 0; h < pointArrayList.Count; h++)
                {
                    maxValues = new System.UInt16[bitmap.Width];

                    int k = pointArrayList.Count - (h + 1);
                    for (int i = 0; i < pointArrayList[k].Length; i++)
                    {
                        int x = (int)(bitmap.Width / 2.0 + xScale * pointArrayList[k][i].X);                        

                        if (x >= 0 && x < bitmap.Width && maxValues[x] < magnitudeArrayList[k][i])
                        {
                            bitmap.SetPixel(x, h, Color.FromArgb(this.palette.GetColourInt(magnitudeArrayList[k][i])));
                            maxValues[x] = magnitudeArrayList[k][i];	 
                        }
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The bitmap belongs to the control and is released here.
            if (disposing && bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }
            
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
