/*
 * Colours depth values by spreading the range Min..Max evenly over the inherited colour table,
 * ignoring the base class's amplitude, padding and step mapping. Values below Min take the first
 * colour and values above Max the last. The grid methods skip cells that hold negative infinity
 * and treat them as empty. A DepthPalette can wrap another palette's table by sharing its array,
 * so a Load on that palette changes this one too. GetInterpolatedDepthColour runs through the
 * table in the opposite direction and blends neighbouring entries.
 */
using System;
using System.Drawing;
using System.IO;

namespace MarineLib.Palette
{
    public class DepthPalette : BasePalette
    {
        #region Constructor

        public DepthPalette()
        {

        }

        /// <summary>
        /// Shares pal's array rather than copying it; when pal is null, the default table from the
        /// base constructor is kept.
        /// </summary>
        public DepthPalette(BasePalette pal)
        {
            if (pal != null)
                this.colours = pal.Colours;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The setters keep min no greater than max, so a Min at or above Max is pinned to Max.
        /// With the defaults of -5..5, setting Min = 10 and then Max = 20 gives 5..20, so to move
        /// the range upward, set Max first.
        /// </summary>
        public float Min
        {
            get { return this.min; }
            set
            {
                if (value < this.max)
                    this.min = value;
                else
                    this.min = this.max;
            }
        }

        public float Max
        {
            get { return this.max; }
            set
            {
                if (value > this.min)
                    this.max = value;
                else
                    this.max = this.min;
            }
        }
        #endregion

        #region Private Fields

        private float min = -5;
        private float max = 5;
        #endregion

        #region Public

        /// <summary>
        /// Returns packed ARGB. Each table entry covers width = (max - min) / (Length - 1); with
        /// the defaults that is 10 / 255 ≈ 0.0392, so depth 0 falls in bin 5 / 0.0392 = 127.5,
        /// which is colour 127, and depth = max lands on the last entry.
        /// </summary>
        public int GetDepthColour(float depth)
        {
            if (depth < this.min)
                return colours[0].ToArgb();
            else if (depth > this.max)
                return colours[colours.Length - 1].ToArgb();
            else if (this.min < this.max)
            {
                float width = (this.max - this.min) / (colours.Length - 1);
                return colours[(int)((depth - this.min) / width)].ToArgb();
            }
            else
                return colours[0].ToArgb();
        }

        /// <summary>
        /// Runs opposite to GetDepthColour: Min and below give the last colour, and Max and above
        /// give the first. Between them, the result is blended from colours[i1] toward colours[i1 -
        /// 1] by the fractional part of the bin.
        /// </summary>
        public Color GetInterpolatedDepthColour(float depth)
        {
            if (depth <= this.min)
                return colours[colours.Length - 1];
            else if (depth >= this.max)
                return colours[0];
            else if (this.min < this.max)
            {
                float width = (this.max - this.min) / (colours.Length - 1);
                // Depth is strictly inside min..max here, so the bin is at most 254 and i1 is at
                // least 1, which keeps i2 within the table. With the defaults, depth 0 gives bin
                // 127, i1 = 128 and i2 = 127.
                int i1 = colours.Length - 1 - (int)((depth - this.min) / width);
                int i2 = i1 - 1;

                // How far through its bin the depth lies, from 0 up to 1; for depth 0 with the
                // defaults it is about 0.5, giving a colour halfway between entries 128 and 127.
                float x = ((depth - this.min) % width) / width;

                int i3 = colours[i1].ToArgb();
                int i4 = colours[i2].ToArgb();

                byte r = (byte)(colours[i1].R + (colours[i2].R - colours[i1].R) * x);
                byte g = (byte)(colours[i1].G + (colours[i2].G - colours[i1].G) * x);
                byte b = (byte)(colours[i1].B + (colours[i2].B - colours[i1].B) * x);

                return Color.FromArgb(r, g, b);
            }
            else
                return colours[0];
        }

        /// <summary>
        /// Counts how many cells fall on each table entry, using the same bins as GetDepthColour.
        /// Negative-infinity cells are not counted, and null data gives all zeros.
        /// </summary>
        public int[] GetDepthColourDistribution(float[,] data)
        {
            int[] col = new int[colours.Length];

            if (data != null)
            {
                for (int i = 0; i < data.GetLength(0); i++)
                {
                    for (int j = 0; j < data.GetLength(1); j++)
                    {
                        float val = data[i, j];
                        if (val != float.NegativeInfinity)
                        {
                            if (val < min)
                                col[0]++;
                            else if (val > max)
                                col[colours.Length - 1]++;
                            else if (min < max)
                            {
                                float width = (max - min) / (colours.Length - 1);
                                col[(int)((val - min) / width)]++;
                            }
                            else
                                col[0]++;
                        }
                    }
                }
            }

            return col;
        }

        /// <summary>
        /// Takes a 2D array of depth values and applies a palette.
        /// </summary>
        /// <param name="data">Two dimensional depth array.</param>
        /// <returns>Two dimensional colour array.</returns>
        public int[,] GetDepthColourArray(float[,] data)
        {
            // Null data yields an empty 0 by 0 array. Cells that hold negative infinity keep the
            // default 0, the ARGB value of fully transparent black.
            int[,] col = data != null ? new int[data.GetLength(0), data.GetLength(1)] : new int[0, 0];

            if (data != null)
            {
                for (int i = 0; i < data.GetLength(0); i++)
                {
                    for (int j = 0; j < data.GetLength(1); j++)
                    {
                        float val = data[i, j];
                        if (val != float.NegativeInfinity)
                        {
                            if (val < min)
                                col[i, j] = this.Colours[0].ToArgb();
                            else if (val > max)
                                col[i, j] = Colours[colours.Length - 1].ToArgb();
                            else if (min < max)
                            {
                                float width = (max - min) / (colours.Length - 1);
                                col[i, j] = Colours[(int)((val - min) / width)].ToArgb();
                            }
                            else
                                col[i, j] = Colours[0].ToArgb();
                        }
                    }
                }
            }

            return col;
        }
        #endregion

        #region Static

        /// <summary>
        /// Loads a palette from file.
        /// </summary>
        /// <param name="filename">Filename and path.</param>
        /// <returns>Depth palette object, or null on failure.</returns>
        public static DepthPalette FromFile(string filename)
        {
            // Follows the same file format and failure rules as BasePalette.FromFile; the result
            // keeps the default depth range of -5..5, and its filename is not set.
            DepthPalette pal = new DepthPalette();
            FileInfo file = new FileInfo(filename);
            if (file.Exists)
            {
                StreamReader pRead = new StreamReader(file.OpenRead());
                try
                {
                    for (int i = 0; i < 256; i++)
                    {
                        string line;
                        line = pRead.ReadLine();

                        string sr, sg, sb;
                        sr = line.Substring(0, 2);
                        sg = line.Substring(3, 2);
                        sb = line.Substring(6, 2);

                        pal.colours[i] = Color.FromArgb(int.Parse(sr) * 4, int.Parse(sg) * 4, int.Parse(sb) * 4);
                    }
                }
                catch (Exception)
                {
                    pRead.Close();
                    return null;
                }
                pRead.Close();

                return pal;
            }
            return null;
        }
        #endregion
    }
}
