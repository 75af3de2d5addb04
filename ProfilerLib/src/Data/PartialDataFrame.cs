/*
 * A DataFrame that also carries an array of ping data; its Save override writes no bytes, whatever
 * the ping count.
 */
using System;

namespace ProfilerLib.Data
{
    public class PartialDataFrame : DataFrame
    {
        public IPingData[] PingDataArray { get; }

        public PartialDataFrame(DateTime timestamp, IDataSettings settings, IPingData[] pingDataArray) : base(timestamp, settings)
        {
            PingDataArray = pingDataArray;
        }

        public override void Save(System.IO.BinaryWriter bw, int pingCount)
        {
        }
    }
}
