/*
 * Plays back .img2 recordings. OpenFile decodes the chosen file through IMG2File for an immediate
 * first frame, stops any earlier indexing thread, and starts a background thread that indexes
 * every .img2 file in the same directory. Indexing takes each file's timestamp from
 * IMG2File.LoadCablePayout, builds a new frame list, collects sensor readings, marks where the
 * opened file sits, and reports progress and completion through the base events. LoadDataFrame
 * then decodes one indexed file when playback reaches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProfilerLib.Data
{
    public class IMG2Playback : BasePlayback
    {
        /// <summary>
        /// Returns true even when the file fails to decode; dataFrame is then null and indexing
        /// still starts.
        /// </summary>
        public override bool OpenFile(FileInfo file, out DataFrame dataFrame)
        {
            dataFrame = null;

            IMG2File imgFile = new IMG2File();
            if (imgFile.Load(file.FullName))
            {
                dataFrame = new FullDataFrame(imgFile.TimeStamp, imgFile.Settings, imgFile.Swath.Data);
            }

            // Raise the stop flag, wait for the old thread to leave, then clear it; clearing
            // before the Join would let the old pass keep running alongside the new one.
            stopProcessing = true;

            processThread?.Join();

            stopProcessing = false;

            processThread = new Thread(() => { ProcessFiles(file); })
            {
                IsBackground = true,
                Name = "ProcessThread"
            };

            processThread.Start();

            return true;
        }

        /// <summary>
        /// Uses the timestamp decoded from the file itself.
        /// </summary>
        public override bool LoadDataFrame(DataFrameInfo dataFrameInfo, out DataFrame dataFrame)
        {
            dataFrame = null;

            IMG2File imgFile = new IMG2File();
            if (imgFile.Load(dataFrameInfo.Name))
            {
                dataFrame = new FullDataFrame(imgFile.TimeStamp, imgFile.Settings, imgFile.Swath.Data);

                return true;
            }

            return false;
        }

        private Thread processThread = null;
        private bool stopProcessing = false;

        private void ProcessFiles(FileInfo file)
        {
            // Sorted by name, since GetFiles follows no order under Mono; numbered names play in turn.
            FileInfo[] files = file.Directory.GetFiles("*.img2").OrderBy(fi => fi.Name).ToArray();
            if (files.Length > 0)
            {
                invalidFiles = 0;
                sensorData.Clear();
                List<DataFrameInfo> dataFrameList = new List<DataFrameInfo>();

                // realIndex counts only readable files so each entry's index equals its list
                // position, while i counts every file for progress: with a, b, c where b is
                // unreadable, a gets 0, c gets 1, and progress reads 1/3, 2/3, 3/3.
                int realIndex = 0;
                for (int i=0; i<files.Length; i++)
                {
                    // A stopped pass returns before raising PrepareFilesComplete and leaves the
                    // previous list in place.
                    if (stopProcessing)
                        return;

                    float cablePayout = 0;
                    DateTime timeStamp;

                    if (IMG2File.LoadCablePayout(files[i].FullName, out cablePayout, out timeStamp))
                    {
                        dataFrameList.Add(new DataFrameInfo(realIndex, files[i].FullName, timeStamp));

                        // Matching on the full path picks out the opened file.
                        if (files[i].FullName.CompareTo(file.FullName) == 0)
                        {
                            currentFileIterator = realIndex;
                        }

                        SensorInfo sensorInfo;
                        if (IMG2File.LoadSensorData(files[i].FullName, out sensorInfo))
                        {
                            sensorData.Add(sensorInfo);
                        }

                        realIndex++;
                    }
                    else
                    {
                        invalidFiles++;

                        MarineLib.Logger.Logger.Instance.WriteLine("Invalid File - " + files[i].Name);
                    }

                    OnPrepareFilesProgressUpdate(new FileProcessEventArgs(files.Length, i + 1));
                }

                this.dataFrameList = dataFrameList;
            }

            // Raised even when the directory holds no .img2 files, leaving the lists as they were.
            OnPrepareFilesComplete();
        }

    }
}
