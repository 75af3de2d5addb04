/*
 * Holds the playback palette choices, which are the palette file plus clutter and gain values that
 * ConfigurationFile saves and restores. Both numbers are clamped into the range 0 to 1 when
 * assigned.
 */
using System.IO;

namespace ProfilerLib
{
    public class PlaybackConfiguration
    {
        private float paletteClutter;
        private float paletteGain;

        public FileInfo ChosenPaletteFile { get; set; }

        /// <summary>
        /// Out-of-range values are clamped rather than rejected, so 1.5 stores 1 and -0.2 stores 0.
        /// NaN fails both comparisons and is stored unchanged. PaletteGain behaves the same way.
        /// </summary>
        public float PaletteClutter
        {
            get { return paletteClutter; }
            set
            {
                if (value < 0f)
                {
                    paletteClutter = 0f;
                }
                else if (value > 1f)
                {
                    paletteClutter = 1f;
                }
                else
                {
                    paletteClutter = value;
                }
            }
        }

        public float PaletteGain
        {
            get { return paletteGain; }
            set
            {
                if (value < 0f)
                {
                    paletteGain = 0f;
                }
                else if (value > 1f)
                {
                    paletteGain = 1f;
                }
                else
                {
                    paletteGain = value;
                }
            }
        }

    }
}
