/*
 * Maps amplitudes to colours through a 256-entry colour table. A sample is divided by
 * MaximumAmplitude to give a fraction. Fractions at or below StartPadding take the first colour,
 * fractions at or above 1 - EndPadding take the last, and the span between is stretched linearly
 * across the table, then rounded down to a multiple of ColourStep. Every lookup method repeats
 * this mapping, and Load or FromFile can refill the table from a text file. Changes to the
 * paddings or the step, and a successful Load, raise Updated so that views can redraw.
 */
using System;
using System.Drawing;
using System.IO;

namespace MarineLib.Palette
{
    public class BasePalette
    {
        #region Public Events

        /// <summary>
        /// Raised after ColourStep, StartPadding, EndPadding or a successful Load changes the
        /// mapping; it is not raised by MaximumAmplitude or by FromFile.
        /// </summary>
        public event EventHandler Updated;
        protected virtual void OnUpdated()
        {
            EventHandler handler = this.Updated;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        #endregion

        #region Public Properties

        public Color[] Colours
        {
            get { return this.colours; }
        }

        /// <summary>
        /// Quantises lookups: indexes are rounded down to a multiple of this value, which is
        /// clamped to 1..16, so a step of 4 leaves only 64 distinct colours (0, 4, ..., 252).
        /// Updated fires whenever the incoming value differs from the stored one, a comparison made
        /// before clamping.
        /// </summary>
        public int ColourStep
        {
            get { return this.colourStep; }
            set
            {
                if (value != colourStep)
                {
                    if (value < 1)
                        this.colourStep = 1;
                    else if (value > 16)
                        this.colourStep = 16;
                    else
                        this.colourStep = value;

                    OnUpdated();
                }
            }
        }

        /// <summary>
        /// Fraction at the top of the amplitude range that takes the last colour. It is kept at 0
        /// or above and capped so that StartPadding + EndPadding never exceeds 1; when the two sum
        /// to exactly 1, every value falls into the first or the last colour.
        /// </summary>
        public double EndPadding
        {
            get
            {
                return endPadding;
            }
            set
            {
                if (endPadding != value)
                {
                    if (value < 0)
                        this.endPadding = 0;
                    else if (value + startPadding > 1)
                        this.endPadding = 1 - startPadding;
                    else
                        this.endPadding = value;

                    OnUpdated();
                }
            }
        }

        /// <summary>
        /// Fraction at the bottom of the range that takes the first colour, clamped against
        /// EndPadding in the same way. Which setter runs first decides which padding gets trimmed:
        /// StartPadding 0.7 followed by EndPadding 0.5 leaves EndPadding at 0.3.
        /// </summary>
        public double StartPadding
        {
            get
            {
                return startPadding;
            }
            set
            {
                if (startPadding != value)
                {
                    if (value < 0)
                        this.startPadding = 0;
                    else if (value + endPadding > 1)
                        this.startPadding = 1 - endPadding;
                    else
                        this.startPadding = value;

                    OnUpdated();
                }
            }
        }

        public string Filename
        {
            get { return this.filename; }
        }

        /// <summary>
        /// Divisor that turns a raw sample into a fraction; the default 32768 puts the top of
        /// signed 16-bit data at 1.0. Values above it map to the last colour and negative values to
        /// the first.
        /// </summary>
        public Int32 MaximumAmplitude { get; set; } = 32768;
        #endregion

        #region Palette Fields

        /// <summary>
        /// Colour table of 256 entries. A DepthPalette built from this palette shares the same
        /// array, and Load copies into the array rather than replacing it, so both palettes see a
        /// reload.
        /// </summary>
        protected Color[] colours;
        protected double startPadding = 0;
        protected double endPadding = 0;
        #endregion

        #region Discrete Palettes

        protected int colourStep = 1;
        #endregion

        #region Other Fields

        /// <summary>
        /// Name shown for the palette's source; it is replaced by the path only after a file loads.
        /// </summary>
        protected string filename = "Auto Generated Palette";

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the default table as four ramps of 64 entries each. Entry 0 is (0,0,64), entry 64
        /// is (0,128,255), entry 128 is (0,255,64), entry 192 is (255,255,0) and entry 255 is
        /// (255,3,0); every channel stays within 0..255 for i up to 63.
        /// </summary>
        public BasePalette()
        {
            colours = new Color[256];

            for (int i = 0; i < 64; i++)
            {
                // Build the palette from the 4 sections
                colours[i] = Color.FromArgb(0, 2 * i, 64 + 3 * i);
                colours[i + 64] = Color.FromArgb(0, 128 + 2 * i, 255 - 3 * i);
                colours[i + 128] = Color.FromArgb(4 * i, 255, 64 - i);
                colours[i + 192] = Color.FromArgb(255, 255 - 4 * i, 0);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Converts each element to double through IConvertible and looks up its colour with the
        /// padding mapping, using one copy of the paddings for the whole array.
        /// </summary>
        public virtual Color[] GetColourArray<T>(T[] data)
            where T : System.IConvertible
        {
            double startp = startPadding;
            double endp = endPadding;

            Color[] colours = new Color[data.Length];

            // Table positions per unit of fraction inside the padded band. With 256 colours and
            // both paddings at 0.1, scale = 255 / 0.8 = 318.75, so amplitude 16384 (fraction 0.5)
            // gives (0.5 - 0.1) * 318.75 = 127.5, truncated to 127.
            double scale = ((double)this.colours.Length - 1) / (1 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                double amp = (double)Convert.ChangeType(data[i], typeof(double)) / MaximumAmplitude;

                int index;
                // The middle branch never reaches the last index: just under 1 - endp the product
                // is just under 255, so only the final branch yields Length - 1.
                if (amp <= startp)
                    index = 0;
                else if (amp < 1 - endp)
                    index = (int)(scale * (amp - startp));
                else
                    index = this.colours.Length - 1;

                // With ColourStep 4, index 127 becomes 124; with step 1 the index is unchanged.
                index = index - (index % this.colourStep);
                colours[i] = this.colours[index];
            }

            return colours;
        }

        /// <summary>
        /// Same mapping as GetColourArray, but it returns packed ARGB integers.
        /// </summary>
        public virtual Int32[] GetColourIntArray<T>(T[] data)
            where T : System.IConvertible
        {
            double startp = startPadding;
            double endp = endPadding;

            Int32[] colours = new Int32[data.Length];

            double scale = ((double)this.colours.Length - 1) / (1 - (startp + endp));

            for (int i = 0; i < data.Length; i++)
            {
                double amp = (double)Convert.ChangeType(data[i], typeof(double)) / MaximumAmplitude;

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
        /// Single-value form of the same mapping; the alpha comes from the table colour.
        /// </summary>
        public virtual Color GetColour<T>(T amplitude)
            where T : System.IConvertible
        {
            double startp = startPadding;
            double endp = endPadding;

            double scale = (colours.Length - 1) / (1 - (startp + endp));

            double amp = (double)Convert.ChangeType(amplitude, typeof(double)) / MaximumAmplitude;

            int index;

            if (amp <= startp)
                index = 0;
            else if (amp < 1 - endp)
                index = (int)(scale * (amp - startp));
            else
                index = colours.Length - 1;

            index = index - (index % this.colourStep);
            return colours[index];
        }

        /// <summary>
        /// Same lookup, but the alpha channel is set to the index itself, so higher amplitudes come
        /// out more opaque: index 124 gives alpha 124, and the first colour is fully transparent.
        /// </summary>
        public virtual Color GetColourIndexAlpha<T>(T amplitude)
            where T : System.IConvertible
        {
            double startp = startPadding;
            double endp = endPadding;

            double scale = (colours.Length - 1) / (1 - (startp + endp));

            double amp = (double)Convert.ChangeType(amplitude, typeof(double)) / MaximumAmplitude;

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
        /// Same lookup, with a caller-chosen alpha replacing the alpha of the table colour.
        /// </summary>
        public virtual Color GetColour<T>(T amplitude, byte alpha)
            where T : System.IConvertible
        {
            double startp = startPadding;
            double endp = endPadding;

            double scale = (colours.Length - 1) / (1 - (startp + endp));

            double amp = (double)Convert.ChangeType(amplitude, typeof(double)) / MaximumAmplitude;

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

        /// <summary>
        /// Packed ARGB value of GetColour.
        /// </summary>
        public Int32 GetColourInt<T>(T amplitude)
            where T : System.IConvertible
        {
            return GetColour(amplitude).ToArgb();
        }

        public Int32 GetColourInt<T>(T amplitude, byte alpha) 
            where T : IConvertible
        {
            return GetColour<T>(amplitude, alpha).ToArgb();
        }
        #endregion

        #region Public File Methods

        /// <summary>
        /// Load a colour map file.
        /// </summary>
        public void Load(string filename)
        {
            // A path that the FileInfo constructor rejects with ArgumentException, or a missing
            // file, leaves the palette untouched.
            FileInfo file;
            try
            {
                file = new FileInfo(filename);
            }
            catch (ArgumentException) { return; }
            if (file != null && file.Exists)
            {
                StreamReader pRead = new StreamReader(file.OpenRead());
                // Read into a copy, so a file that is short or holds a bad field changes nothing.
                Color[] loaded = new Color[256];

                try
                {
                    for (int i = 0; i < 256; i++)
                    {
                        string line;
                        line = pRead.ReadLine();

                        string sr, sg, sb;
                        // Each line holds three two-digit fields at columns 0, 3 and 6. A short
                        // line throws from Substring, and running out of lines gives a null line
                        // that throws too; both end in the catch.
                        sr = line.Substring(0, 2);
                        sg = line.Substring(3, 2);
                        sb = line.Substring(6, 2);

                        // Fields are multiplied by 4, so 00..63 become 0..252; a field above 63
                        // makes FromArgb throw, and the load is abandoned.
                        loaded[i] = Color.FromArgb(int.Parse(sr) * 4, int.Parse(sg) * 4, int.Parse(sb) * 4);
                    }
                }
                catch (Exception)
                {
                    pRead.Close();
                    return;
                }
                pRead.Close();
                // Copies into the existing array instead of assigning a new one, so every holder
                // of that array sees the new colours.
                loaded.CopyTo(colours, 0);
                this.filename = filename;

                OnUpdated();
            }
        }
        #endregion

        #region Static

        /// <summary>
        /// Loads a palette from file.
        /// </summary>
        /// <param name="filename">Filename and path.</param>
        public static BasePalette FromFile(string filename)
        {
            // Fills a fresh palette's table from the file and returns null if the file is missing
            // or any line fails, discarding the partly filled palette. Unlike Load, a path that
            // the FileInfo constructor rejects throws to the caller.
            BasePalette pal = new BasePalette();
            FileInfo file = new FileInfo(filename);
            if (file.Exists)
            {
                StreamReader pRead = new StreamReader(file.OpenRead());
                pal.filename = filename;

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
