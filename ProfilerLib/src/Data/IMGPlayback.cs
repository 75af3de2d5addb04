/*
 * Plays back .img recordings. OpenFile decodes the chosen file as a clockwise frame for immediate
 * display, stops any earlier indexing thread and starts a new one over every .img file in the
 * directory. Because the readers take no time from these files, indexing gives each readable file
 * a made-up timestamp one second after the previous, starting at the moment indexing begins, and
 * stamps its sensor reading with the same time, so frames and readings line up exactly.
 * LoadDataFrame decodes one indexed file using that made-up time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProfilerLib.Data
{
    public class IMGPlayback : BasePlayback
    {
        public override bool OpenFile(FileInfo file, out DataFrame dataFrame)
        {
            dataFrame = null;

            IMGFile imgFile = new IMGFile();
            if (imgFile.Load(file.FullName))
            {
                // Only this first frame is marked clockwise; frames from LoadDataFrame keep the
                // default Unknown direction.
                dataFrame = new FullDataFrame(imgFile.TimeStamp, imgFile.Settings, imgFile.Swath.Data, ScanDirection.Clockwise);
            }

            // Stop flag, Join, then clear: the old pass must have returned before a new one can
            // start.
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

        public override bool LoadDataFrame(DataFrameInfo dataFrameInfo, out DataFrame dataFrame)
        {
            dataFrame = null;

            IMGFile imgFile = new IMGFile();
            if (imgFile.Load(dataFrameInfo.Name))
            {
                // Takes the index's made-up time, so the frame matches the playback clock.
                dataFrame = new FullDataFrame(dataFrameInfo.Timestamp, imgFile.Settings, imgFile.Swath.Data);

                return true;
            }

            return false;
        }

        private Thread processThread = null;
        private bool stopProcessing = false;

        private void ProcessFiles(FileInfo file)
        {
            // Sorting by name gives numbered files in recording order.
            FileInfo[] files = file.Directory.GetFiles("*.img").OrderBy(fi => fi.Name).ToArray();
            // Only readable files advance this clock: with readable, unreadable, readable files
            // they get T and T + 1 s.
            DateTime timeStamp = DateTime.Now;
            if (files.Length > 0)
            {
                invalidFiles = 0;
                sensorData.Clear();
                List<DataFrameInfo> dataFrameList = new List<DataFrameInfo>();

                int realIndex = 0;
                for (int i = 0; i < files.Length; i++)
                {
                    if (stopProcessing)
                        return;

                    float cablePayout = 0;
                    DateTime t;

                    // The time returned here is discarded; the frame list uses timeStamp instead.
                    if (IMGFile.LoadCablePayout(files[i].FullName, out cablePayout, out t))
                    {
                        dataFrameList.Add(new DataFrameInfo(realIndex, files[i].FullName, timeStamp));

                        if (files[i].FullName.CompareTo(file.FullName) == 0)
                        {
                            currentFileIterator = realIndex;
                        }

                        SensorInfo sensorInfo;
                        // The sensor reading gets the frame's own time so a lookup by frame time
                        // hits it exactly.
                        if (IMGFile.LoadSensorData(files[i].FullName, out sensorInfo, timeStamp))
                        {
                            sensorData.Add(sensorInfo);
                        }

                        timeStamp = timeStamp.AddSeconds(1);
                        realIndex++;
                    }
                    else
                    {
                        invalidFiles++;

                        MarineLib.Logger.Logger.Instance.WriteLine("Invalid File - " + files[i].Name);
                    }

                    OnPrepareFilesProgressUpdate(new FileProcessEventArgs(files.Length, i + 1));
                }

                // Swapped in only after a full pass, so a stopped pass leaves the earlier list.
                this.dataFrameList = dataFrameList;
            }

            // Raised even for an empty directory.
            OnPrepareFilesComplete();
        }
    }
}
