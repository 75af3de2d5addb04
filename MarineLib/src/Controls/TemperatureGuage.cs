/*
 * Vertical thermometer: a grey body with two white columns around a red tube, a red bulb at the
 * bottom, ticks for every multiple of SmallTickSize and LargeTickSize between Min and Max with
 * labels on the large ones, and a red fill rising from the bulb to Value. The bottom 50 pixels
 * always hold the bulb; the scale maps Min to the top of the bulb and Max to the top of the
 * control. Only the Value setter repaints.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace MarineLib.Controls
{
    public class TemperatureGuage : Control
    {
        private float val;
        private System.ComponentModel.IContainer components;

        public float Value
        {
            get { return val; }
            set
            {
                val = value;
                Invalidate();
            }
        }

        public int Max { get; set; } = 40;
        public int Min { get; set; } = -8;
        public int LargeTickSize { get; set; } = 10;
        public int SmallTickSize { get; set; } = 2;

        public TemperatureGuage()
        {
            InitializeComponent();
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            Font font = new Font("Arial", 10f);

            int smallStep = SmallTickSize;
            int largeStep = LargeTickSize;
            int min = this.Min;
            int max = this.Max;

            SizeF minTextSize = g.MeasureString(min.ToString(), font);
            SizeF maxTextSize = g.MeasureString(max.ToString(), font);
            int textWidth = (int)minTextSize.Width;

            if (maxTextSize.Width > textWidth)
                textWidth = (int)maxTextSize.Width;

            // Measurements

            int boxWidthOffset = 5;
            // Fixed pixel layout: a 5-pixel margin, two 10-pixel white columns and an 8-pixel
            // tube, so the body is 38 pixels wide and the tube starts at x 15.
            int boxWidth = 10;
            int bulbWidth = 8;

            int tickX = boxWidthOffset + boxWidth;
            int bulbHeight = 50;
            // With Height 290 the scale spans y 0 to 240 above the bulb.
            int bulbOffset = Height - bulbHeight;

            g.FillRectangle(Brushes.DarkGray, 0, 0, boxWidthOffset * 2 + boxWidth * 2 + bulbWidth, bulbOffset);
            g.FillRectangle(Brushes.White, boxWidthOffset, 0, boxWidth, bulbOffset);
            g.FillRectangle(Brushes.White, tickX + bulbWidth, 0, boxWidth, bulbOffset);
            g.FillRectangle(Brushes.Red, tickX, bulbOffset, bulbWidth, bulbHeight);

            // The grey triangles taper the body into the bulb on each side of the tube.
            Point[] points = new Point[] { new Point(0, bulbOffset), new Point(tickX, bulbOffset),
                new Point(tickX, bulbOffset + bulbHeight / 2) };
            g.FillPolygon(Brushes.DarkGray, points);

            points = new Point[] { new Point(tickX + bulbWidth, bulbOffset),
                new Point(tickX * 2 + bulbWidth, bulbOffset), new Point(tickX + bulbWidth,
                bulbOffset + bulbHeight / 2) };
            g.FillPolygon(Brushes.DarkGray, points);

            // Pixels per degree: the defaults -8 and 40 over a 240-pixel scale give 5.
            float spacer = (float)bulbOffset / (max - min);

            int largeTickCount = 0;
            int smallTickCount = 0;

            // Counts the multiples of each step in Min..Max inclusive; the defaults give five
            // large ticks (0 to 40) and 25 small ones (-8 to 40). The C# remainder keeps the sign,
            // so -10 % 10 is still 0.
            for (int i = min; i <= max; ++i)
            {
                if (i % largeStep == 0)
                    largeTickCount++;
                if (i % smallStep == 0)
                    smallTickCount++;
            }

            // The offset from Min to the first multiple of each step. With the defaults it is 8,
            // so the first large tick is at 0; Min 12 gives 8 as well, putting it at 20.
            int startLarge = ((-min % largeStep) + largeStep) % largeStep;
            int startSmall = ((-min % smallStep) + smallStep) % smallStep;

            int tickSize = boxWidth / 2;
            int partialTickSize = boxWidth / 4;

            for (int i = 0; i < smallTickCount; ++i)
            {
                // A value v sits at bulbOffset - (v - Min) × spacer; with the defaults 0 lands at
                // y 200 and 40 at y 0.
                int pos = (int)(bulbOffset - (startSmall + i * smallStep) * spacer);

                g.DrawLine(Pens.Black, tickX - 2, pos, tickX - (2 + partialTickSize), pos);
                g.DrawLine(Pens.Black, tickX + bulbWidth + 2, pos, tickX + bulbWidth + (2 + partialTickSize), pos);
            }

            for (int i = 0; i < largeTickCount; ++i)
            {
                int pos = (int)(bulbOffset - (startLarge + i * largeStep) * spacer);

                g.DrawLine(Pens.Black, tickX - 2, pos, tickX - (2 + tickSize), pos);
                g.DrawLine(Pens.Black, tickX + bulbWidth + 2, pos, tickX + bulbWidth + (2 + tickSize), pos);

                // The label shows the real value, Min plus the offset, to the right of the body at
                // x 38.
                string textValue = (min + startLarge + i * largeStep).ToString();
                SizeF textSize = g.MeasureString(textValue, font);

                int yPos = (int)(pos - textSize.Height / 2);

                // Keeps a label centred on a tick near y 0 from being cut off above the control.
                if (yPos < 0)
                    yPos = 0;

                g.DrawString(textValue, font, Brushes.Black, tickX * 2 + bulbWidth, yPos);
            }

            // The outline follows the body's outer edges, the tapers and the bulb sides, then
            // returns to the origin.
            Point[] thermoPoints = new Point[]{new Point(0, 0),
                new Point(0, bulbOffset), new Point(tickX - 1, bulbOffset + bulbHeight / 2),
                new Point(tickX - 1, Height - 1),
                new Point(tickX + bulbWidth, Height - 1),
                new Point(tickX + bulbWidth, bulbOffset + bulbHeight / 2),
                new Point(tickX * 2 + bulbWidth, bulbOffset),
                new Point(tickX * 2 + bulbWidth, 0), new Point(0, 0)
                };

            g.DrawLines(Pens.Black, thermoPoints);

            if (val > min)
            {
                // Fill height above the bulb; with the defaults Value 20 gives 28 × 5 = 140
                // pixels, capped at the full scale for values above Max. At or below Min only the
                // bulb is red.
                int currentUnit = (int)((val - min) * spacer);

                if (currentUnit > bulbOffset)
                    currentUnit = bulbOffset;

                g.FillRectangle(Brushes.Red, tickX, bulbOffset - currentUnit, bulbWidth, currentUnit);
            }

            font.Dispose();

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
