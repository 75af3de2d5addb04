/*
 * Group box whose frame is drawn in a settable BorderColor. OnPaint replaces the stock painting
 * without calling the base method. It draws a solid border whose top edge runs through the middle
 * of the caption, then paints the caption on a BackColor patch so the border line does not show
 * through the text.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Controls
{
    public class ColorGroupBox : GroupBox
    {
        private System.ComponentModel.IContainer components;

        public Color BorderColor { get; set; } = Color.White;
        public ColorGroupBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overriden to draw group box background.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe) {
            // Get the size of the string.
            Size strSize = TextRenderer.MeasureText(Text, Font);

            // Find the boundary rectangle.
            Rectangle borderRect = this.DisplayRectangle;
            // Shifting the top down and shortening by the same half text height keeps the bottom
            // edge in place; with 16-pixel text the border starts 8 pixels lower.
            borderRect.Y += (strSize.Height / 2);
            borderRect.Height -= (strSize.Height / 2);

            // Draw the border.
            ControlPaint.DrawBorder(pe.Graphics, borderRect,
                BorderColor, ButtonBorderStyle.Solid);

            // Draw the text.
            Brush backBrush = new SolidBrush(this.BackColor);
            Brush foreBrush = new SolidBrush(this.ForeColor);

            Rectangle strRect = this.DisplayRectangle;
            strRect.X += 6;
            strRect.Width = strSize.Width;
            strRect.Height = strSize.Height;
            pe.Graphics.FillRectangle(backBrush, strRect);
            pe.Graphics.DrawString(Text, Font, foreBrush, strRect);

            backBrush.Dispose();
            foreBrush.Dispose();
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
