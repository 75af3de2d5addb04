using System;
using System.IO;
using System.Linq;
using System.Threading;

using ProfilerLib.Data;

namespace ProfilerLibExample
{
    /// <summary>
    /// Plays the folder of the given .img or .img2 scan with PlaybackManager, from that scan to the
    /// last, and prints each frame's time and size as it arrives.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: ProfilerLibExample.exe SCANFILE");
                return 1;
            }

            PlaybackManager manager = new PlaybackManager();
            ManualResetEvent indexed = new ManualResetEvent(false);
            ManualResetEvent finished = new ManualResetEvent(false);

            manager.PrepareFilesComplete += (s, e) => indexed.Set();
            manager.DataUpdate += (s, e) =>
            {
                FullDataFrame frame = e.DataFrame as FullDataFrame;
                if (frame == null)
                {
                    Console.WriteLine("unreadable scan");
                    return;
                }

                Console.WriteLine(frame.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + frame.Data.Length + " bytes");

                if (indexed.WaitOne(0) && frame.Timestamp == manager.DataFrameList.Last().Timestamp)
                    finished.Set();
            };

            if (!manager.OpenFile(new FileInfo(args[0])))
            {
                Console.WriteLine("Not a scan file: " + args[0]);
                return 1;
            }

            indexed.WaitOne();
            Console.WriteLine(manager.DataFrameList.Count + " scans in " + Path.GetDirectoryName(Path.GetFullPath(args[0])));
            if (manager.DataFrameList.Count == 0)
                return 1;

            manager.Play();
            finished.WaitOne();
            manager.Close();

            return 0;
        }
    }
}
