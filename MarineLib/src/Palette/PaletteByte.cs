using System.Windows.Forms;
using System.Drawing;

namespace MarineLib.Palette
{
    /// <summary>
    /// Represents a palette supporting data values at 8 bits. Provides useful methods to obtain colours for values.
    /// </summary>
    public class PaletteByte : BasePalette
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PaletteByte() : base()
        {

        }

        /// <summary>
        /// Produces an array of colours that represents each of the data values.
        /// </summary>
        /// <param name="data">Amplitude values from a table</param>
        /// <returns>Colour array</returns>
        public Color[] GetColourArray(byte[] data)
        {
            double startp = startPadding;
            double endp = endPadding;
            var colourData = new Color[data.Length];
            // Using colours.Length - 1 maps the top of the band to the last colour. With 256
            // colours and both paddings 0.1, colStep is 255 / 0.8 = 318.75, and a value scaled to
            // 0.5 lands on (int)(318.75 * 0.4) = 127.
            double colStep = (colours.Length - 1) / (1.0 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                // Values are divided by MaximumAmplitude, so the padding thresholds compare
                // fractions of it.
                double ColData = (double)data[i] / (double)MaximumAmplitude;
                int colInd = 0;

                if (ColData <= startp)
                    colInd = 0;
                else if (ColData < 1.0 - endp)
                    colInd = (int)(colStep * (ColData - startp));
                else
                    colInd = colours.Length - 1;

                // Snaps the index down to a multiple of colourStep: with a step of 4, index 127
                // becomes 124.
                if (colourStep > 1)
                    colInd -= (colInd % colourStep);

                colourData[i] = colours[colInd];
            }

            return colourData;
        }

        /// <summary>
        /// Produces an array of colours that represents each of the data values.
        /// </summary>
        /// <param name="data">Amplitude values from a table</param>
        /// <returns>Colour array</returns>
        public int[] GetColourIntArray(byte[] data)
        {
            double startp = startPadding;
            double endp = endPadding;
            var intData = new int[data.Length];
            // Uses the same mapping as GetColourArray but returns packed ARGB values.
            double colStep = (colours.Length - 1) / (1.0 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                double ColData = (double)data[i] / (double)MaximumAmplitude;
                int colInd = 0;

                if (ColData <= startp)
                    colInd = 0;
                else if (ColData < 1.0 - endp)
                    colInd = (int)(colStep * (ColData - startp));
                else
                    colInd = colours.Length - 1;

                if (colourStep > 1)
                    colInd -= (colInd % colourStep);

                intData[i] = colours[colInd].ToArgb();
            }

            return intData;
        }

        /// <summary>
        /// Gets the colour from the palette using a stepped colour index, with the index used as alpha.
        /// </summary>
        /// <param name="amplitude">Data value</param>
        /// <returns>Colour value with the index as alpha</returns>
        public Color GetColourIndexAlpha(byte amplitude)
        {
            double startp = startPadding;
            double endp = endPadding;
            double colStep = (colours.Length - 1) / (1.0 - (startp + endp));

            double ColData = (double)amplitude / (double)MaximumAmplitude;
            int colInd = 0;

            if (ColData <= startp)
                colInd = 0;
            else if (ColData < 1.0 - endp)
                colInd = (int)(colStep * (ColData - startp));
            else
                colInd = colours.Length - 1;

            if (colourStep > 1)
                colInd -= (colInd % colourStep);

            // The snapped index becomes the alpha, and Color.FromArgb throws ArgumentException
            // above 255, so the palette must have at most 256 colours.
            return Color.FromArgb(colInd,
                colours[colInd].R,
                colours[colInd].G,
                colours[colInd].B);
        }

        /// <summary>
        /// Gets the colour from the palette using a stepped colour index and a given alpha.
        /// </summary>
        /// <param name="amplitude">Data value</param>
        /// <param name="alpha">Alpha value</param>
        /// <returns>Colour value with specified alpha</returns>
        public Color GetColour(byte amplitude, byte alpha)
        {
            double startp = startPadding;
            double endp = endPadding;
            double colStep = (colours.Length - 1) / (1.0 - (startp + endp));

            double ColData = (double)amplitude / (double)MaximumAmplitude;
            int colInd = 0;

            if (ColData <= startp)
                colInd = 0;
            else if (ColData < 1.0 - endp)
                colInd = (int)(colStep * (ColData - startp));
            else
                colInd = colours.Length - 1;

            if (colourStep > 1)
                colInd -= (colInd % colourStep);

            // Uses the same stepped index but takes the caller's alpha.
            return Color.FromArgb((int)alpha,
                colours[colInd].R,
                colours[colInd].G,
                colours[colInd].B);
        }

        /// <summary>
        /// Gets the colour for a specified amplitude using the Colour.ToArgb() method.
        /// </summary>
        /// <param name="amplitude">Amplitude</param>
        /// <returns>Colour value</returns>
        public int GetColourInt(byte amplitude)
        {
            // Calls the generic GetColour<byte>, not the two-argument overload above.
            return this.GetColour<byte>(amplitude).ToArgb();
        }
    }
}
