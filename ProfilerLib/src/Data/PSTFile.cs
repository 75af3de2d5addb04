using System;
using System.IO;
using System.Linq;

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
        /// Reads the times and ping count of a file that PSTFileSave wrote. Returns false only when
        /// the file cannot be opened; a file too short or damaged to read keeps the times it had.
        /// Disposing the reader closes the stream.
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
                    // After the ID and three version bytes: the first frame's time and the ping count.
                    br.BaseStream.Seek(9, SeekOrigin.Begin);
                    fileTimeStamp = new DateTime(br.ReadInt64());
                    dataFrameCount = br.ReadInt32();
                    firstFrameTime = fileTimeStamp;

                    // The last frame ends with "DF", its ping index and size, and begins with "DH"
                    // and the same two, a few bytes more than size back; its time follows them.
                    br.BaseStream.Seek(-10, SeekOrigin.End);
                    byte[] mark = br.ReadBytes(10);
                    mark[1] = (byte)'H';
                    br.BaseStream.Seek(Math.Max(0, br.BaseStream.Length - BitConverter.ToInt32(mark, 6) - 32), SeekOrigin.Begin);
                    byte[] near = br.ReadBytes(50);
                    for (int i = near.Length - 18; i >= 0; i--)
                    {
                        if (near.Skip(i).Take(10).SequenceEqual(mark))
                        {
                            lastFrameTime = new DateTime(BitConverter.ToInt64(near, i + 10));
                            break;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }

            return true;
        }
    }
}
