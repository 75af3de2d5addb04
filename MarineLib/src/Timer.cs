using System;
using System.Diagnostics;
using System.Threading;

namespace MarineLib
{
    /// <summary>
    /// Stopwatch-based elapsed-time clock that starts when it is created. Elapsed time runs at
    /// Rate (backwards when negative); changing the rate, pausing or setting the time keeps what
    /// had elapsed up to that moment.
    /// </summary>
    public class Timer
    {
        #region Variables
        // Real time of the current stretch; stopped and zero while paused
        private Stopwatch stopwatch = new Stopwatch();

        // Elapsed seconds banked before the current stretch
        private double elapsedBefore;

        private double rate = 1;

        private object sync = new object();
        #endregion Variables

        #region Properties
        public double Rate
        {
            get { return rate; }
        }

        /// <summary>
        /// Seconds elapsed since the last Reset.
        /// </summary>
        public double DeltaTime
        {
            get { return GetElapsedSeconds(); }
        }
        #endregion Properties

        #region Constructors
        public Timer()
        {
            stopwatch.Start();
        }
        #endregion Constructors

        #region Methods
        public void Reset()
        {
            SetElapsedSeconds(0);
        }

        public double GetElapsedSeconds()
        {
            lock (sync)
            {
                return elapsedBefore + rate * stopwatch.Elapsed.TotalSeconds;
            }
        }

        public void GetElapsedSeconds(ref double seconds)
        {
            seconds = GetElapsedSeconds();
        }

        public void SetElapsedSeconds(double seconds)
        {
            lock (sync)
            {
                elapsedBefore = seconds;
                if (stopwatch.IsRunning)
                    stopwatch.Restart();
                else
                    stopwatch.Reset();
            }
        }

        public void SetRate(double rate)
        {
            lock (sync)
            {
                SetElapsedSeconds(GetElapsedSeconds());
                this.rate = rate;
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                elapsedBefore = GetElapsedSeconds();
                stopwatch.Reset();
            }
        }

        public void Resume()
        {
            lock (sync)
            {
                stopwatch.Start();
            }
        }

        public static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
        #endregion Methods
    }
}
