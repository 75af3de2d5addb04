/*
 * Holds pipe profiler hardware settings on top of the shared hardware configuration, and turns a
 * raw cable counter tick count into a distance string for the current region.
 */
using ProfilerLib.Data;
using ProfilerLib.Device;
using System.Globalization;

namespace ProfilerLib.PipeProfiler
{
    public class PipeProfilerConfiguration : HardwareConfiguration
    {
        public double CableCounterTicksPerMetre { get; set; } = 1.0;
        public ScanningParameters ScanningParameters { get; set; }
        public CableCounterType CableCounterType { get; set; }
        public short Compensation { get; set; }
        public HeadAlignment HeadAlignment { get; set; }
        public double ImageBlanking { get; set; }

        #region Regional Settings

        /// <summary>
        /// Divides ticks by CableCounterTicksPerMetre, then formats metres with an m suffix in
        /// metric regions, or feet with no unit elsewhere. For example, 150 ticks at 100 per metre
        /// gives 1.5m, or 4.92 in a non-metric region.
        /// </summary>
        public string GetRegionalCableCounterRangeString(int ticks)
        {
            double ranged = 0;

            // A zero ticks-per-metre would make the division give infinity or NaN, so the range
            // stays 0 instead.
            if (CableCounterTicksPerMetre != 0)
            {
                ranged = ticks / CableCounterTicksPerMetre;
            }

            string s;

            if (RegionInfo.CurrentRegion.IsMetric)
            {
                s = ranged.ToString("0.##") + "m";
            }
            else
            {
                s = (ranged * 3.28084).ToString("0.##");
            }

            return s;
        }

        #endregion // Regional Settings
    }
}
