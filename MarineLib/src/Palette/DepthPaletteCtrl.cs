using System.Windows.Forms;

namespace MarineLib.Palette
{
    /// <summary>
    /// A control that graphically represents a depth palette.
    /// </summary>
    public partial class DepthPaletteCtrl : Control
    {
        DepthPalette palette;
        /// <summary>
        /// The depth palette defined for the colour control.
        /// </summary>
        public DepthPalette Palette
        {
            get
            {
                return palette;
            }
            set
            {
                // Null is ignored, so OnPaint can rely on palette never being null.
                if (value != null)
                {
                    palette = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DepthPaletteCtrl()
        {
            InitializeComponent();
            DoubleBuffered = true;

            palette = new DepthPalette();
        }

        /// <summary>
        /// Overrides the default OnPaint implementation to paint the control with the corrected depth palette.
        /// </summary>
        /// <param name="pe">Paint event arguments.</param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            System.Drawing.Graphics g = pe.Graphics;
            System.Drawing.Brush backgroundBrush = new System.Drawing.SolidBrush(BackColor);
            System.Drawing.Brush foregroundBrush = new System.Drawing.SolidBrush(ForeColor);

            g.FillRectangle(backgroundBrush, 0, 0, Width, Height);
            string minStr = palette.Min.ToString("0.0");
            string maxStr = palette.Max.ToString("0.0");

            string largestStr;

            if (minStr.Length > maxStr.Length)
                largestStr = minStr;
            else
                largestStr = maxStr;

            // Now we try to fit the string within the value width, taking half off as we need to account for padding half off to make it look nice
            System.Drawing.Font tiny = new System.Drawing.Font("arial", 5);
            // The longer label is measured at 5 points, and the font is scaled so that label spans
            // half the width. Width 60 and a 20-pixel measure give a factor of 1.5 and a 7.5-point
            // font. A zero Width gives size 0, which the Font constructor rejects.
            System.Drawing.SizeF tSz = g.MeasureString(largestStr, tiny);

            float hWidth = (Width / 2f) / tSz.Width;

            float fSize = tiny.Size * hWidth;

            System.Drawing.Font stringDpiFont = new System.Drawing.Font("arial", fSize);
            // Labels start at Width / 2 in the right half, and the colour bar fills the left half.
            g.DrawString(maxStr, stringDpiFont, foregroundBrush, Width / 2, 0);
            tSz = g.MeasureString(minStr, stringDpiFont);
            g.DrawString(minStr, stringDpiFont, foregroundBrush, Width / 2, Height - tSz.Height);


            // The bar runs from pad to Height - pad, so its ends line up with the centres of the
            // max and min labels.
            int pad = (int)(tSz.Height / 2);

            System.Drawing.Color[] colours = palette.Colours;

            float height = (Height - tSz.Height) / colours.Length;
            int barWidth = Width / 2;

            for (int i = 0; i < colours.Length; i++)
            {
                System.Drawing.Brush brush = new System.Drawing.SolidBrush(colours[i]);

                // Colour 0 is at the bottom, next to the min label.
                g.FillRectangle(brush, 0, Height - (height * (i + 1) + pad), barWidth, height);
                brush.Dispose();
            }

            stringDpiFont.Dispose();
            tiny.Dispose();
            foregroundBrush.Dispose();
            backgroundBrush.Dispose();

            base.OnPaint(pe);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnResize(System.EventArgs e)
        {
            Invalidate();
            base.OnResize(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
