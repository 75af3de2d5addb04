/*
 * Adds UInt16 overloads of the base lookups that cast each sample straight to double instead of
 * going through Convert.ChangeType. For a UInt16 argument, C# picks these overloads over the
 * generic base methods. The mapping is the base one: divide by MaximumAmplitude, apply the
 * paddings, scale across the table and round down to a multiple of ColourStep. Because UInt16
 * values reach 65535 while the default MaximumAmplitude is 32768, fractions can reach about 2, and
 * every sample at or above 32768 * (1 - EndPadding) takes the last colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib.Palette
{
    public class PaletteUInt16 : BasePalette
    {
        #region Constructor

        public PaletteUInt16()
        {

        }
        #endregion

        #region Public

        /// <summary>
        /// With no padding, amplitude 16384 gives fraction 0.5 and index (int)(255 * 0.5) = 127, or
        /// 124 when ColourStep is 4.
        /// </summary>
        public Color[] GetColourArray(UInt16[] data)
        {
            double startp = startPadding;
            double endp = endPadding;

            Color[] colours = new Color[data.Length];

            double scale = ((double)this.colours.Length - 1) / (1 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                // A UInt16 is never negative, so the first branch only catches fractions up to
                // StartPadding, which with no padding means a sample of zero.
                double amp = (double)data[i] / MaximumAmplitude;

                int index;
                if (amp <= startp)
                    index = 0;
                else if (amp < 1 - endp)
                    index = (int)(scale * (amp - startp));
                else
                    index = this.colours.Length - 1;

                index = index - (index % this.colourStep);
                colours[i] = this.colours[index];
            }

            return colours;
        }

        /// <summary>
        /// Same as GetColourArray, but it returns packed ARGB integers.
        /// </summary>
        public Int32[] GetColourIntArray(UInt16[] data)
        {
            double startp = startPadding;
            double endp = endPadding;

            Int32[] colours = new Int32[data.Length];

            double scale = ((double)this.colours.Length - 1) / (1 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                double amp = (double)data[i] / MaximumAmplitude;

                Int32 index;
                if (amp <= startp)
                    index = 0;
                else if (amp < 1 - endp)
                    index = (Int32)(scale * (amp - startp));
                else
                    index = this.colours.Length - 1;

                index = index - (index % this.colourStep);
                colours[i] = this.colours[index].ToArgb();
            }

            return colours;
        }

        /// <summary>
        /// The alpha equals the final index, so a sample of zero is fully transparent and 65535
        /// gets alpha 255.
        /// </summary>
        public Color GetColourIndexAlpha(UInt16 amplitude)
        {
            double startp = startPadding;
            double endp = endPadding;

            double scale = (colours.Length - 1) / (1 - (startp + endp));

            double amp = (double)amplitude / MaximumAmplitude;

            int index;

            if (amp <= startp)
                index = 0;
            else if (amp < 1 - endp)
                index = (int)(scale * (amp - startp));
            else
                index = colours.Length - 1;

            index = index - (index % this.colourStep);
            return Color.FromArgb(index, (int)colours[index].R, (int)colours[index].G, (int)colours[index].B);
        }

        /// <summary>
        /// The caller-supplied alpha replaces the alpha of the table colour.
        /// </summary>
        public Color GetColour(UInt16 amplitude, byte alpha)
        {
            double startp = startPadding;
            double endp = endPadding;

            double scale = (colours.Length - 1) / (1 - (startp + endp));

            double amp = (double)amplitude / MaximumAmplitude;

            int index;

            if (amp <= startp)
                index = 0;
            else if (amp < 1 - endp)
                index = (int)(scale * (amp - startp));
            else
                index = colours.Length - 1;

            index = index - (index % this.colourStep);
            return Color.FromArgb(alpha, (int)colours[index].R, (int)colours[index].G, (int)colours[index].B);
        }

        public Int32 GetColourInt(UInt16 amplitude)
        {
            // No one-argument GetColour is declared here, so this resolves to the generic base
            // GetColour<UInt16>, whose alpha comes from the table colour.
            return GetColour(amplitude).ToArgb();
        }

        #endregion
    }
}
