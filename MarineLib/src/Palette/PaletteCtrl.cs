/*
 * Draws a vertical colour key. The right half shows the palette table with its last colour at the
 * top and its first at the bottom. The left half is black, with white ticks and labels at the top,
 * middle and bottom showing MaxDepth, the midpoint and MinDepth, each multiplied by 1000 and
 * suffixed with m. Setting either depth, or resizing the control, invalidates it. Assigning
 * Palette or raising the palette's Updated event does not, so callers must invalidate the control
 * after swapping or reloading a palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MarineLib.Palette
{
    public class PaletteCtrl : UserControl
    {
        #region Constructor

        public PaletteCtrl()
        {
            InitializeComponent();
            // Starts with a default DepthPalette; the labels use this control's own MinDepth and
            // MaxDepth, not the palette's Min and Max.
            this.Palette = new DepthPalette();
        }
        #endregion

        #region Properties

        public BasePalette Palette { get; set; }

        public float MaxDepth
        {
            get { return this.maxDepth; }
            set
            {
                maxDepth = value;
                this.Invalidate();
            }
        }

        public float MinDepth
        {
            get { return this.minDepth; }
            set
            {
                minDepth = value;
                this.Invalidate();
            }
        }
        private float maxDepth = 10;
        private float minDepth =-10;
        #endregion

        #region Paint

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Font font = new Font(FontFamily.GenericSansSerif, 10);

            Color[] colours = Palette.Colours;

            // Number of colours per pixel row. For 256 colours at the designed height of 355, size
            // ≈ 0.721: row 0 takes entry 255 and row 354 takes 255 - 255 = 0, so the whole table
            // fits, with some entries spread over two rows.
            float size = (float)colours.Length / (float)this.Height;

            for (int y = 0; y < this.Height; y++)
            {
                Pen pen = new Pen(colours[colours.Length - ((int)(size * y)) - 1]);
                g.DrawLine(pen, new Point(Width / 2, y), new Point(Width, y));
                pen.Dispose();
            }

            g.FillRectangle(Brushes.Black, 0, 0, Width / 2, Height);

            g.DrawLine(Pens.White, 0, 0, Width / 2 - 1, 0);
            g.DrawLine(Pens.White, 0, Height - 1, Width / 2 - 1, Height - 1);
            g.DrawLine(Pens.White, 0, Height / 2, Width / 2 - 1, Height / 2);
            g.DrawString((maxDepth * 1000).ToString("0") + "m", font, Brushes.White, 0, 2);
            // Placed 15 pixels above the bottom edge to keep the bottom label inside the control.
            g.DrawString((minDepth * 1000).ToString("0") + "m", font, Brushes.White, 0, Height - 15);
            g.DrawString(((minDepth + (maxDepth - minDepth) / 2) * 1000).ToString("0") + "m", font, Brushes.White, 0, Height / 2);

            font.Dispose();
        }

        /// <summary>
        /// OnPaint paints every pixel itself, with the ramp on the right and the black rectangle on
        /// the left, so nothing is left unpainted.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Chuck it away so that it won't get drawn over
        }

        /// <summary>
        /// Resize, size changes and layout all force a full repaint, because the ramp is stretched
        /// to the current height.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            this.Invalidate();
            base.OnResize(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            this.Invalidate();
            base.OnSizeChanged(e);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            this.Invalidate();
            base.OnLayout(e);
        }
        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets font-based scaling and a default size of 33 by 355 pixels.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // PaletteCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "PaletteCtrl";
            this.Size = new System.Drawing.Size(33, 355);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
