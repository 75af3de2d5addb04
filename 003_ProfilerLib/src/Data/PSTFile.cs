using System;
using System.IO;

namespace ProfilerLib.Data
{
    /// <summary>
    /// Wraps one .pst file. The frame count and frame times are exposed read-only.
    /// </summary>
    public class PSTFile
    {
        public FileInfo FileInfo { get { return fileInfo; } }
        public DateTime FirstFrameTime { get { return firstFrameTime; } }
        public int FrameCount { get {  return dataFrameCount; } }
        public DateTime LastFrameTime { get { return lastFrameTime; } }
        /// <summary>
        /// True only while the fs field holds a stream. ReadHeader uses its own local stream and
        /// never sets the field.
        /// </summary>
        public bool StreamOpen
        {
            get
            {
                if (fs == null) return false;
                return true;
            }
        }

        public DateTime FileTimeStamp { get { return fileTimeStamp; } }

        FileInfo fileInfo;

        int dataFrameCount;

        DateTime fileTimeStamp;
        DateTime firstFrameTime;
        DateTime lastFrameTime;

        int frameIndex = -1;

        FileStream fs = null;

        public PSTFile(FileInfo fileInfo)
        {
            this.fileInfo = fileInfo;
        }

        /// <summary>
        /// Returns false only when the file cannot be opened. A failed seek is ignored, so any file
        /// that opens passes. Disposing the reader closes the stream.
        /// </summary>
        public bool ReadHeader()
        {
            FileStream fs = null;

            try
            {
                fs = fileInfo.OpenRead();
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }


            using (BinaryReader br = new BinaryReader(fs))
            {
                try
                {
                    br.BaseStream.Seek(10, SeekOrigin.Begin);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            return true;
        }
    }
}
