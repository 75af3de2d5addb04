/*
 * Draws a sideways histogram of how many depth points fall into each palette colour. It sits
 * beside a vertical strip of that palette, with min and max depth labels. CalculateDistribution
 * fills the per-colour counts from the palette and repaints. OnPaint then pairs colour index i
 * with distribution[i]. Until data is supplied, the counts are a 0..255 ramp.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Palette
{
    public class DepthPaletteHistogram : Control
    {
        DepthPalette palette;
        /// <summary>
        /// The depth palette applied to the histogram.
        /// </summary>
        public DepthPalette Palette
        {
            get
            {
                return palette;
            }
            set
            {
                // Null is ignored and the previous palette is kept; nothing is invalidated here,
                // so new colours show only on the next repaint.
                if (value != null)
                {
                    palette = value;
                }
            }
        }

        int[] distribution;
        /// <summary>
        /// Pixel layout from left to right: the label column, then the colour strip, then the bars.
        /// bottomMargin reserves the strip under the bars for the axis caption.
        /// </summary>
        int paletteWidth = 15;
        int labelWidth = 25;
        int bottomMargin = 25;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DepthPaletteHistogram()
        {
            InitializeComponent();

            palette = new DepthPalette();
            // Each placeholder count equals its index, so a ramp is visible before any data
            // arrives. The 256 entries cover palettes of up to 256 colours, because OnPaint
            // indexes distribution by colour index.
            distribution = new int[256];
            for (int i = 0; i < 256; i++)
                distribution[i] = i;

        }

        /// <summary>
        /// Paint the histogram control.
        /// </summary>
        /// <param name="pe">Paint event arguments.</param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            System.Drawing.Graphics g = pe.Graphics;
            System.Drawing.Brush backgroundBrush = new System.Drawing.SolidBrush(BackColor);
            System.Drawing.Brush foregroundBrush = new System.Drawing.SolidBrush(ForeColor);
            var foregroundPen = new System.Drawing.Pen(ForeColor);

            g.FillRectangle(backgroundBrush, 0, 0, Width, Height);

            // Starting at 1 keeps scaleFactor finite when every count is zero.
            int max = 1;

            for (int i = 0; i < distribution.Length; i++)
            {
                if (distribution[i] > max)
                    max = distribution[i];
            }

            // Bars and the axis line start 5 pixels past the colour strip: 15 + 25 + 5 = 45.
            int initialHoriOffset = paletteWidth + labelWidth + 5;

            // This is pixels per point, so the largest count spans the width right of the axis.
            // For example, Width 245 and max 100 give (245 - 45) / 100 = 2.
            float scaleFactor = (Width - initialHoriOffset) / ((float)max);

            var colours = palette.Colours;
            // This is the row height per colour, with index 0 at the bottom. Rounding the drawn
            // height up with Ceiling makes fractional rows overlap rather than leave gaps.
            float verticalInc = (Height - 1 - bottomMargin) / ((float)colours.Length);

            for (int i = 0; i < colours.Length; i++)
            {
                System.Drawing.Brush brush = new System.Drawing.SolidBrush(colours[i]);

                g.FillRectangle(brush, labelWidth, Height - (verticalInc * (i + 1)) - bottomMargin, paletteWidth, (float)(Math.Ceiling(verticalInc)));

                if (distribution[i] > 0)
                {
                    g.FillRectangle(brush, initialHoriOffset, Height - (verticalInc * (i + 1)) - bottomMargin, scaleFactor * distribution[i], (float)(Math.Ceiling(verticalInc)));
                }

                brush.Dispose();
            }

            string minStr = palette.Min.ToString("0.0");
            string maxStr = palette.Max.ToString("0.0");

            string largestStr;

            if (minStr.Length > maxStr.Length)
                largestStr = minStr;
            else
                largestStr = maxStr;

            // Now we try to fit the string within the value width, taking half off as we need to account for padding half off to make it look nice
            System.Drawing.Font tiny = new System.Drawing.Font("arial", 8);
            SizeF tSz = g.MeasureString(largestStr, tiny);

            // This scales the 8-point font so the longer of the two labels fits labelWidth. A
            // 50-pixel measurement gives 8 * 25 / 50 = 4 points.
            float hWidth = labelWidth / tSz.Width;

            float fSize = tiny.Size * hWidth;

            System.Drawing.Font stringDpiFont = new System.Drawing.Font("arial", fSize);
            g.DrawString(maxStr, stringDpiFont, foregroundBrush, 0, 0);
            tSz = g.MeasureString(minStr, stringDpiFont);
            g.DrawString(minStr, stringDpiFont, foregroundBrush, 0, Height - (tSz.Height + bottomMargin));


            g.DrawLine(foregroundPen, initialHoriOffset, 0,
                initialHoriOffset, Height - bottomMargin);

            // Draw horizontal label
            string horiLabel = "Number of Points";
            tSz = g.MeasureString(horiLabel, tiny);
            g.DrawString(horiLabel, tiny, foregroundBrush, Width / 2 - tSz.Width / 2, (float)(Height - bottomMargin));


            foregroundPen.Dispose();
            stringDpiFont.Dispose();
            tiny.Dispose();
            foregroundBrush.Dispose();
            backgroundBrush.Dispose();

            base.OnPaint(pe);
        }

        /// <summary>
        /// Calculates the palette colour distribution for the given array of depth values.
        /// </summary>
        /// <param name="data">The depth system.</param>
        public void CalculateDistribution(float[,] data)
        {
            // This replaces the counts array. Its length must be at least the palette's colour
            // count, or OnPaint indexes past its end.
            distribution = palette.GetDepthColourDistribution(data);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
