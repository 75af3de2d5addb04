/*
 * A frame of raw scan bytes with a scan direction, written as one record framed by a "DH" header
 * and a "DF" trailer.
 */
using System;
using System.IO;

namespace ProfilerLib.Data
{
    public class FullDataFrame : DataFrame
    {
        public byte[] Data { get; }

        public ScanDirection ScanDirection { get; set; } = ScanDirection.Unknown;

        public FullDataFrame(DateTime timestamp, IDataSettings settings,  byte[] data, ScanDirection scanDirection = ScanDirection.Unknown) : base(timestamp, settings)
        {
            this.ScanDirection = scanDirection;
            this.Data = data;
        }

        public override void Save(BinaryWriter bw, int pingCount)
        {
            // The same size value goes in both header and trailer.
            int dataFrameSize = 8 + Data.Length + 8 + Settings.SaveSize + 6; //Timestamp + Data + 

            bw.Write(new byte[2] { (byte)'D', (byte)'H' }); //2
            bw.Write(pingCount); //4
            bw.Write(dataFrameSize); //4
            bw.Write(this.Timestamp.Ticks); //8

            Settings.Save(bw); //Settings.SaveSize

            // Direction takes one byte; the length prefix tells a reader how many data bytes
            // follow.
            bw.Write((byte)ScanDirection);
            bw.Write(Data.Length);
            bw.Write(Data);

            // The trailer repeats the header's ping count and size so a reader at the end of the
            // stream can step back to the record's start.
            bw.Write(new byte[2] { (byte)'D', (byte)'F' });
            bw.Write(pingCount);
            bw.Write(dataFrameSize);
        }
    }
}
