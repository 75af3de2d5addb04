using System.Diagnostics;

namespace TalmeLor
{
    /// <summary>
    /// Measures the time since the last Reset (or since it was made).
    /// </summary>
    internal class Timer
    {
        long startTicks;

        public Timer()
        {
            Reset();
        }

        public void Reset()
        {
            startTicks = Stopwatch.GetTimestamp();
        }

        public void GetTimePeriod(out double seconds)
        {
            seconds = (double)(Stopwatch.GetTimestamp() - startTicks) / Stopwatch.Frequency;
        }
    }
}
