using System;
using System.IO;

namespace ProfilerLib.Data
{
    /// <summary>
    /// One scan in time: its timestamp and the settings it was taken with. Subclasses hold the
    /// data and write it with Save.
    /// </summary>
    public abstract class DataFrame
    {
        public DateTime Timestamp { get; }

        public IDataSettings Settings { get; }

        protected DataFrame(DateTime timestamp, IDataSettings settings)
        {
            this.Timestamp = timestamp;
            this.Settings = settings;
        }

        public abstract void Save(BinaryWriter bw, int pingCount);
    }
}
