using System;
using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Palette
{
    /// <summary>
    /// Base class of a control that visually represents a palette.
    /// </summary>
    public partial class BasePaletteCtrl : UserControl
    {
        int mouseY;
        bool lMouseDown;
        Timer timer = new Timer();

        BasePalette palette;
        /// <summary>
        /// Gets or sets the palette of the control.
        /// </summary>
        public BasePalette Palette
        {
            get
            {
                return palette;
            }
            set
            {
                // Detaches from the old palette first so its Updated event no longer invalidates
                // this control.
                if (palette != null)
                {
                    palette.Updated -= palette_Updated;
                }

                palette = value;

                if (palette != null)
                {
                    palette.Updated += palette_Updated;
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BasePaletteCtrl()
        {
            InitializeComponent();

            palette = new BasePalette();
            palette.Updated += palette_Updated;

            this.DoubleBuffered = true;
        }

        /// <summary>
        /// Called from Dispose so the palette keeps no handler pointing at a disposed control.
        /// </summary>
        private void ClearUp()
        {
            // Clean up all things
            if (palette != null)
            {
                palette.Updated -= palette_Updated;
                palette = null;
            }
        }

        private void palette_Updated(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;

            // So we're going to have all our colours left aligned in a certain partition
            Color[] colours = palette.Colours;
            // This is the height of one colour slot in the band between the paddings. Start
            // padding sits at the bottom and end padding at the top, so colour 0 is drawn lowest.
            float height = this.Height * (float)(1.0 - (palette.StartPadding + palette.EndPadding)) / colours.Length;

            // Paint the entire thing in background color
            Brush backgroundbrush = new SolidBrush(this.BackColor);
            graphics.FillRectangle(backgroundbrush, 0, 0, this.Width, this.Height);

            // Paint start padding)
            Brush startBrush = new SolidBrush(colours[0]);
            graphics.FillRectangle(startBrush, 0, this.Height * (1 - (float)palette.StartPadding), this.Width, (float)palette.StartPadding * this.Height);

            // Paint actual palette
            for (int i = 0; i < colours.Length; i++)
            {
                Brush brush = new SolidBrush(colours[i]);

                // Paint certain colour more than once? Maybe not as efficient as incrementing 
                // i in the for loop and using a brush array for painting. But saves on memory at least
                // and is a lot cleaner
                for (int j = 0; j < palette.ColourStep; j++)
                {
                    // Each colour fills ColourStep consecutive slots, and i then skips past them.
                    // With a step of 4, colours 0, 4, 8 and so on are each four slots tall.
                    graphics.FillRectangle(brush, 0, this.Height * (float)(1.0 - palette.StartPadding) - (height * (i + j + 1)), this.Width, height);
                }
                i += (palette.ColourStep - 1);
                brush.Dispose();
            }


            // Paint end padding
            Brush endBrush = new SolidBrush(colours[colours.Length - 1]);
            graphics.FillRectangle(endBrush, 0, 0, this.Width, (float)palette.EndPadding * this.Height);


            base.OnPaint(e);
        }

        /// <summary>
        /// Left empty because OnPaint fills the whole area. Together with double buffering, this
        /// avoids erasing the background before each paint.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Do nothing here, we paint out the entire control
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                lMouseDown = true;
                mouseY = e.Location.Y;
                timer.Reset();
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                lMouseDown = false;

            base.OnMouseUp(e);

            this.Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (lMouseDown)
            {
                // First find out which part of the control are we updating
                double avgPadding = (1.0 - (palette.StartPadding + palette.EndPadding)) / 2;
                int deltaY = e.Location.Y - mouseY; // Y delta

                if (deltaY != 0)
                {
                    // A 300-pixel drag changes a padding by 1.0. Dragging down grows the top band
                    // and shrinks the bottom band.
                    if (e.Location.Y < this.Height * (palette.EndPadding + avgPadding))
                        palette.EndPadding += (deltaY / 300.0f);
                    else if (e.Location.Y > this.Height * (1.0 - (palette.StartPadding + avgPadding)))
                        palette.StartPadding -= (deltaY / 300.0f);

                    // Forced repaints during a drag are limited by timer.DeltaTime. OnMouseUp
                    // invalidates once more so the last movement is shown.
                    if (timer.DeltaTime > 0.05f)
                    {
                        this.Invalidate();
                        this.Update();
                        timer.Reset();
                    }

                    // mouseY moves only when the pointer did, so each delta is measured from the
                    // last applied position.
                    mouseY = e.Location.Y;
                }
            }

            base.OnMouseMove(e);
        }

        protected override void OnResize(EventArgs e)
        {
            this.Invalidate();
            base.OnResize(e);
        }

        protected override void Dispose(bool disposing)
        {
            ClearUp();

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
