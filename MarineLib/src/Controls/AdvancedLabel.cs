using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Controls
{
    /// <summary>
    /// A label that draws Text rotated by Angle degrees about its centre, in Color.
    /// </summary>
    public class AdvancedLabel : Label
    {
        protected Color color = Color.Black;
        protected float angle = 270;
        
        public float Angle
        {
            get
            {
                return angle;
            }
            set
            {
                angle = value;
                Invalidate();
            }
        }

        public Color Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
                Invalidate();
            }
        }

        /// <summary>
        /// base.OnPaint is not called, so Label's own unrotated text is never drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            SizeF textSize = e.Graphics.MeasureString(this.Text, this.Font);
            Brush brush = new SolidBrush(color);

            //Move origin to center of panel
            e.Graphics.TranslateTransform((float)(this.Width / 2), (float)(this.Height / 2));

            //Rotate about origin
            e.Graphics.RotateTransform(angle);

            //Draw text about origin
            e.Graphics.DrawString(this.Text, this.Font, brush, -textSize.Width / 2, -textSize.Height / 2);

            brush.Dispose();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Bitmap bitmap = null;
            Graphics g = null;
            Size preferredSize = proposedSize;

            try
            {
                // A 1×1 bitmap gives a Graphics for measuring when no paint event is in progress.
                bitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                g = Graphics.FromImage(bitmap);
                SizeF textSize = g.MeasureString(this.Text, this.Font);
                double cos = System.Math.Cos(System.Math.PI / 180 * angle);
                double sin = System.Math.Sin(System.Math.PI / 180 * angle);

                // Projects the text box through the rotation, each side adding the size of its
                // projection. For example, 80×15 text at 270 degrees has cos 0 and sin -1, giving
                // 15×80; at 135 degrees it needs 67×67.
                int width = (int)(System.Math.Abs(textSize.Width * cos) + System.Math.Abs(textSize.Height * sin));
                int height = (int)(System.Math.Abs(textSize.Width * sin) + System.Math.Abs(textSize.Height * cos));

                // Both are sums of magnitudes, so neither is negative here.
                preferredSize.Width = (width < 0) ? -width : width;
                preferredSize.Height = (height < 0) ? -height : height;
            }
            catch (System.NullReferenceException)
            { }
            finally
            {
                if (g != null)
                    g.Dispose();
                if (bitmap != null)
                    bitmap.Dispose();
            }

            return preferredSize;
        }
    }
}
