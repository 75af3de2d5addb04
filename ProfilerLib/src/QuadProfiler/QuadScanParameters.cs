/*
 * Holds four scan settings with defaults, writes them to a binary stream after an ID and length
 * header, and copies them through Clone.
 */
using System;
using System.IO;
using ProfilerLib.Data;

namespace ProfilerLib.QuadProfiler
{
    public class QuadScanParameters : IDataSettings, ICloneable
    {
        public ushort Samples { get; set; } = 200;

        public ushort Sectors { get; set; } = 400;

        public double Range { get; set; } = 1;

        public double VOS { get; set; } = 1500;

        public int SaveSize { get { return 20; } }

        public bool Save(BinaryWriter bw)
        {
            bool saveResult = false;
            try
            {
                //Save settings
                bw.Write(new byte[] { 83, 81 }); //Write settings ID
                // 20 equals the payload that follows: two ushorts (2+2 bytes) plus two doubles
                // (8+8 bytes).
                bw.Write(SaveSize);
                bw.Write(Samples);
                bw.Write(Sectors);
                bw.Write(Range);
                bw.Write(VOS);
                saveResult = true;
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // False if the writer threw an IOException or ObjectDisposedException; other
            // exceptions propagate.
            return saveResult;
        }

        public object Clone()
        {
            return new QuadScanParameters { Samples = Samples, Sectors = Sectors, Range = Range, VOS = VOS};
        }
    }
}
