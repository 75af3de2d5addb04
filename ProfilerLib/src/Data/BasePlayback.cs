/*
 * Base for playback sources that index a directory of recorded scan files. Subclasses implement
 * OpenFile to decode the chosen file and start indexing on their own thread, and LoadDataFrame to
 * decode one indexed entry on demand. Indexing fills sensorData and dataFrameList and reports
 * through the two events, which PlaybackManager forwards; currentFileIterator tells the manager
 * where to start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProfilerLib.Data
{
    public abstract class BasePlayback
    {
        protected int invalidFiles;
        /// <summary>
        /// Index in DataFrameList of the file given to OpenFile, read by PlaybackManager after
        /// PrepareFilesComplete; a new source is made per open, so an opened file that fails
        /// indexing leaves it at 0.
        /// </summary>
        protected internal int currentFileIterator;

        /// <summary>
        /// Subclasses replace this list with a new one when an indexing pass finishes, rather than
        /// filling it in place.
        /// </summary>
        protected List<DataFrameInfo> dataFrameList = new List<DataFrameInfo>();
        /// <summary>
        /// Cleared and filled in place by the indexing thread.
        /// </summary>
        protected List<SensorInfo> sensorData = new List<SensorInfo>();

        public abstract bool OpenFile(FileInfo file, out DataFrame dataFrame);

        public abstract bool LoadDataFrame(DataFrameInfo dataFrameInfo, out DataFrame dataFrame);

        public event EventHandler<FileProcessEventArgs> PrepareFilesProgressUpdate;
        public event EventHandler PrepareFilesComplete;

        /// <summary>
        /// Both events are raised on the indexing thread, not the caller's.
        /// </summary>
        protected void OnPrepareFilesProgressUpdate(FileProcessEventArgs args)
        {
            PrepareFilesProgressUpdate?.Invoke(this, args);
        }

        protected void OnPrepareFilesComplete()
        {
            PrepareFilesComplete?.Invoke(this, EventArgs.Empty);
        }

        public List<DataFrameInfo> DataFrameList
        {
            get { return dataFrameList; }
        }

        public List<SensorInfo> SensorData
        {
            get { return sensorData; }
        }

        public bool GetSensorInfoForTimestamp(DateTime timestamp, out SensorInfo sensorInfo)
        {
            if (sensorData.Count > 0)
            {
                // Aggregate keeps the nearer of each pair; on a tie the later entry wins, so
                // readings at 10 s and 14 s for 12 s return the 14 s one.
                SensorInfo closest = sensorData.Aggregate((x, y) =>
                    Math.Abs(x.Timestamp.Ticks - timestamp.Ticks) < Math.Abs(y.Timestamp.Ticks - timestamp.Ticks) ? x : y);

                sensorInfo = closest;
                return true;
            }

            sensorInfo = null;
            return false;
        }
    }
}
