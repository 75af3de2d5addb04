using System;

namespace MarineLib.Palette
{
    /// <summary>
    /// Class that represents a palette that uses 65536 colours, each with customisable colour gradation. Uses the A-Law algorithm.
    /// </summary>
    public class ALawPalette : BasePalette
    {
        byte[] paletteLUT;
        double A = 256.0;

        /// <summary>
        /// Creates a Palette that represents colours between 255 and 65536, using the A-Law algorithm
        /// </summary>
        public ALawPalette()
        {
            GenerateLookupTable();
        }

        /// <summary>
        /// Generates the lookup table for use in GetColourArray operations.
        /// </summary>
        public void GenerateLookupTable()
        {
            paletteLUT = new byte[65536];

            // Fills the lower half from d = i / 32768 in [0, 1). Below d = 1/256 (i < 128) the
            // curve is linear, and above that it is logarithmic. For i = 16384, d = 0.5 gives (1 +
            // ln 128) / (1 + ln 256) * 256 ≈ 228. Since d never reaches 1, colour stays at most
            // 255 and fits a byte.
            for (int i = 0; i < 32768; i++)
            {
                double d = (double)i / 32768d;
                int colour;
                if (d < 1.0 / A)
                    colour = (int)(A * d / (1.0 + Math.Log(A)) * 256.0);
                else
                    colour = (int)((1.0 + Math.Log(A * d)) / (1.0 + Math.Log(A)) * 256);
                paletteLUT[i] = (byte)(colour);
            }

            // Mirrors the lower half into the upper half: index 32768 + k copies index 32767 - k,
            // so 65535 maps the same as 0.
            for (int i = 32767, j = 32768; i >= 0; i--, j++) {
                paletteLUT[j] = paletteLUT[i];
            }
        }

        /// <summary>
        /// Builds an array of ARGB colour values that relate to the input amplitude data.
        /// </summary>
        /// <param name="amplitudeArray">Amplitude values</param>
        /// <returns>Colour array</returns>
        public override int[] GetColourIntArray<T>(T[] amplitudeArray)
        {
            var intData = new int[amplitudeArray.Length];

            double colStep = (colours.Length) / (1.0 - (startPadding + endPadding));

            // Each sample must convert to ushort. Convert.ChangeType throws OverflowException for
            // values outside 0..65535.
            for (int i = 0; i < amplitudeArray.Length; i++)
            {
                // Convert amplitude sample value [0, 65535] to the A law value [0,255] the represents the colour sample range.
                double csampValue = (double)paletteLUT[ (ushort)Convert.ChangeType(amplitudeArray[i], typeof(ushort)) ] /
                    256;

                // csampValue is at most 255/256. Below 1 - endPadding, colStep * (csampValue -
                // startPadding) stays under colours.Length, so the index is always in range.
                if (csampValue <= startPadding)
                    intData[i] = colours[0].ToArgb();
                else if (csampValue < 1.0 - endPadding)
                    intData[i] = colours[(int)(colStep * (csampValue - startPadding))].ToArgb();
                else
                    intData[i] = colours[colours.Length - 1].ToArgb();
            }

            return intData;
        }
    }
}
