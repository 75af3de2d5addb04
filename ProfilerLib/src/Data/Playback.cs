/*
 * PlaybackManager picks a playback source by file extension, forwards its indexing events, and
 * once indexing finishes places a clock at the opened frame and runs a background loop that sends
 * frames through DataUpdate, paced by that clock. Play, Pause, FastForward and Rewind change a
 * state stack under a lock, set the clock's rate, and signal two events: playbackTrigger wakes a
 * paused loop and timeSyncEvent cuts a pending frame wait short so the new rate applies at once.
 * The rest of the file holds small immutable records for frame and file entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProfilerLib.Data
{
    public class PlaybackManager
    {
        private List<DataFrameInfo> dataFrames = new List<DataFrameInfo>();
        private List<VideoFileInfo> videoFiles = new List<VideoFileInfo>();
        private BasePlayback playback = null;

        private FileType fileType = FileType.INVALID;

        /// <summary>
        /// Clock origin: the loop's play time is startTime plus the clock's elapsed seconds.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        private DateTime endTime = DateTime.Now.AddMinutes(2);
        
        private MarineLib.Timer elapsedTimer = new MarineLib.Timer();

        public List<DataFrameInfo> DataFrameList
        {
            get
            {
                if (playback != null)
                {
                    return playback.DataFrameList;

                }

                return null;
            }
        }
        public List<SensorInfo> SensorData
        {
            get
            {
                if (playback != null)
                {
                    return playback.SensorData;
                }

                return null;
            }
        }

        public MarineLib.Timer ElapsedTimer
        {
            get { return this.elapsedTimer; }
        }

        public List<DataFrameInfo> DataFrameInfo
        {
            get { return dataFrames; }
        }

        public event EventHandler<DataUpdateEventArgs> DataUpdate;
        public event EventHandler<FileProcessEventArgs> PrepareFilesProgressUpdate;
        public event EventHandler PrepareFilesComplete;

        protected void OnDataUpdate(DataUpdateEventArgs args)
        {
            DataUpdate?.Invoke(this, args);
        }

        protected void OnPrepareFilesUpdate(FileProcessEventArgs args)
        {
            PrepareFilesProgressUpdate?.Invoke(this, args);
        }

        protected void OnPrepareFilesComplete()
        {
            PrepareFilesComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cleared by Close and set again by StartPlaybackThread; the loop checks it once per pass.
        /// </summary>
        private bool running = true;

        #region Playback States

        private object playbackStateSync = new object();
        /// <summary>
        /// Play or Paused sits at the bottom with FastForward or Rewind pushed on top, so releasing
        /// the button uncovers the earlier state: Paused, then FF on gives [Paused, FastForward],
        /// and FF off pops back to Paused.
        /// </summary>
        private Stack<PlaybackState> playbackState = new Stack<PlaybackState>();

        #endregion

        /// <summary>
        /// Auto-reset, so one Set wakes one wait; it is set only when entering Playing, FastForward
        /// or Rewind.
        /// </summary>
        private AutoResetEvent playbackTrigger = new AutoResetEvent(false);
        /// <summary>
        /// Auto-reset; a Set while nothing waits stays pending, so the next frame wait returns at
        /// once and just recomputes its delay.
        /// </summary>
        private AutoResetEvent timeSyncEvent = new AutoResetEvent(false);
        
        /// <summary>
        /// Index into DataFrameList; it steps one way or the other with the rate's sign and may run
        /// to -1 or Count before the loop clamps it.
        /// </summary>
        int dataFrameIterator = 0;

        public PlaybackManager()
        {
            // Starting with one entry means Peek always has something to read; no path below
            // empties the stack without pushing again.
            playbackState.Push(PlaybackState.Paused);
        }      

        private Thread playbackThread;

        /// <summary>
        /// Called from the indexing thread when PrepareFilesComplete arrives.
        /// </summary>
        private void StartPlaybackThread()
        {
            running = true;
            playbackThread = new Thread(() => { PlaybackLoop(); })
            {
                IsBackground = true,
                Name = "Playback Thread"
            };

            playbackThread.Start();
        }

        /// <summary>
        /// Clears running and wakes a paused loop, or one waiting for a frame, so it sees the flag,
        /// then waits at most 2 s for the loop to end.
        /// </summary>
        public void Close()
        {
            running = false;
            playbackTrigger.Set();
            timeSyncEvent.Set();

            playbackThread?.Join(2000);
        }

        public void Play()
        {
            lock(playbackStateSync)
            {
                if (playbackState.Peek() != PlaybackState.Playing)
                {
                    // Play discards any held fast-forward or rewind and leaves Playing alone on
                    // the stack.
                    while (playbackState.Count > 0)
                        playbackState.Pop();

                    playbackState.Push(PlaybackState.Playing);
                    // Signalled only on a real change, so a loop already playing isn't woken
                    // twice.
                    playbackTrigger.Set();
                }
            }

            // The clock is set outside the lock; rate 1 is real time.
            elapsedTimer.SetRate(1);
            elapsedTimer.Resume();

            // Cuts short a wait computed at the old rate.
            timeSyncEvent.Set();
        }

        public void Pause()
        {
            lock (playbackStateSync)
            {
                // The trigger isn't set here; the loop finishes its current step and blocks on its
                // next pass.
                if (playbackState.Peek() != PlaybackState.Paused)
                {
                    while (playbackState.Count > 0)
                        playbackState.Pop();

                    playbackState.Push(PlaybackState.Paused);
                }
            }

            elapsedTimer.Pause();

            timeSyncEvent.Set();
        }

        /// <summary>
        /// Rate 10 runs the clock ten times faster, also from Paused; releasing it over Paused stops
        /// the clock again. Turning this on while rewinding swaps rewind for fast-forward rather
        /// than stacking both.
        /// </summary>
        public void FastForward(bool on)
        {
            lock (playbackStateSync)
            {
                if (on)
                {
                    elapsedTimer.SetRate(10);
                    elapsedTimer.Resume();

                    if (playbackState.Peek() != PlaybackState.FastForward)
                    {
                        if (playbackState.Peek() == PlaybackState.Rewind)
                            playbackState.Pop();

                        playbackState.Push(PlaybackState.FastForward);
                        playbackTrigger.Set();
                    }
                }
                else
                {
                    elapsedTimer.SetRate(1);

                    // Pops only a fast-forward on top, so releasing FF while Play is under it
                    // resumes normal play at rate 1.
                    if (playbackState.Peek() == PlaybackState.FastForward)
                        playbackState.Pop();

                    // With Paused uncovered the clock stops, keeping the position reached while
                    // held.
                    if (playbackState.Peek() == PlaybackState.Paused)
                        elapsedTimer.Pause();
                }
            }

            timeSyncEvent.Set();
        }

        public void Rewind(bool on)
        {
            lock (playbackStateSync)
            {
                if (on)
                {
                    elapsedTimer.SetRate(-10);
                    elapsedTimer.Resume();

                    if (playbackState.Peek() != PlaybackState.Rewind)
                    {
                        if (playbackState.Peek() == PlaybackState.FastForward)
                            playbackState.Pop();

                        playbackState.Push(PlaybackState.Rewind);
                        playbackTrigger.Set();
                    }
                }
                else
                {
                    elapsedTimer.SetRate(1);

                    if (playbackState.Peek() == PlaybackState.Rewind)
                        playbackState.Pop();

                    if (playbackState.Peek() == PlaybackState.Paused)
                        elapsedTimer.Pause();
                }
            }

            timeSyncEvent.Set();
        }

        /// <summary>
        /// Each pass loads the frame at the iterator, waits until the clock reaches its timestamp,
        /// then sends it. The wait is the gap divided by the rate: a frame 5 s ahead at rate 10,
        /// or 5 s behind at rate -10, waits 500 ms.
        /// </summary>
        private void PlaybackLoop()
        {
            // The state is copied under the lock and acted on outside it, so controls aren't
            // blocked during frame waits.
            PlaybackState currentState = PlaybackState.Paused;
            while(running)
            {
                lock(playbackStateSync)
                {
                    if (playbackState.Count > 0)
                        currentState = playbackState.Peek();
                }

                // Blocks until a control enters a moving state or Close wakes it.
                if (currentState == PlaybackState.Paused)
                    playbackTrigger.WaitOne();
                else
                {
                    DataFrameInfo dataFrameInfo = null;
                    // An out-of-range iterator means playback ran off one end.
                    if (dataFrameIterator > -1 && dataFrameIterator < DataFrameList.Count)
                    {
                        dataFrameInfo = DataFrameList[dataFrameIterator];
                    }

                    if (dataFrameInfo != null)
                    {
                        DataFrame dataFrame;
                        // The frame is decoded before the wait so it can be sent as soon as its
                        // time comes.
                        playback.LoadDataFrame(dataFrameInfo, out dataFrame);

                        DateTime playTime = this.startTime.AddSeconds(elapsedTimer.GetElapsedSeconds());
                        // Positive when the frame lies ahead of the clock: at play time start + 10
                        // s, a frame at start + 15 s is 5 s ahead.
                        TimeSpan timeToFrame = dataFrameInfo.Timestamp - (playTime);

                        // The signed rate keeps the delay positive while rewinding. A frame the clock
                        // has already passed gives a negative delay and is sent at once.
                        int delay = (int)(timeToFrame.TotalMilliseconds / elapsedTimer.Rate);

                        bool change = false;
                        if (delay < 0)
                            delay = 10;
                        else
                            change = timeSyncEvent.WaitOne(delay);

                        // Only a wait that runs out sends the frame and moves on; a wait cut short
                        // by a control change loops back and recomputes the same frame at the new
                        // rate.
                        if (!change)
                        {
                            OnDataUpdate(new DataUpdateEventArgs(dataFrame));

                            // Rates 1 and 10 step forward, -10 steps back.
                            dataFrameIterator += elapsedTimer.Rate < 0 ? -1 : 1;
                        }

                    }
                    else
                    {
                        // Paused on the first or last frame, so playback can turn back from that end.
                        dataFrameIterator = Math.Max(0, Math.Min(dataFrameIterator, DataFrameList.Count - 1));
                        // Called on the loop's own thread; the next pass sees Paused and blocks.
                        Pause();
                    }
                }
            }
        }

        private void FindNextFile()
        {

        }

        /// <summary>
        /// Returns true once a source is created, whether or not the first frame decoded; playback
        /// itself begins only after indexing reports completion.
        /// </summary>
        public bool OpenFile(FileInfo file)
        {
            if (file == null)
                return false;

            // The old loop must stop before the source it reads from is replaced.
            Close(); 

            // Unsubscribing keeps events from the old source's indexing thread out of this
            // manager.
            if (playback != null)
            {
                playback.PrepareFilesProgressUpdate -= Playback_PrepareFilesUpdate;
                playback.PrepareFilesComplete -= Playback_PrepareFilesComplete;
                playback = null;
            }

            // A string switch is ordinal and case-sensitive, so ".IMG" falls to default and
            // returns false.
            switch (file.Extension)
            {
                case ".img":
                    {
                        fileType = FileType.IMG;
                        playback = new IMGPlayback();

                        playback.PrepareFilesProgressUpdate += Playback_PrepareFilesUpdate;
                        playback.PrepareFilesComplete += Playback_PrepareFilesComplete;


                        DataFrame dataFrame;
                        // The first frame is sent at once so a display shows it before indexing
                        // ends.
                        if (playback.OpenFile(file, out dataFrame))
                        {
                            OnDataUpdate(new DataUpdateEventArgs(dataFrame));
                        }
                    }
                    break;
                case ".img2":
                    {
                        fileType = FileType.IMG2;
                        playback = new IMG2Playback();

                        playback.PrepareFilesProgressUpdate += Playback_PrepareFilesUpdate;
                        playback.PrepareFilesComplete += Playback_PrepareFilesComplete;

                        DataFrame dataFrame;
                        if (playback.OpenFile(file, out dataFrame))
                        {
                            OnDataUpdate(new DataUpdateEventArgs(dataFrame));
                        }
                    }
                    break;
                case ".pst":
                    fileType = FileType.PST;
                    break;
                default:
                    fileType = FileType.INVALID;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the indexing thread. It places the clock at the iterator's frame; a frame at
        /// start + 30 s gives 30 elapsed seconds. With no indexed frame nothing is started.
        /// </summary>
        private void Playback_PrepareFilesComplete(object sender, EventArgs e)
        {
            // With no readable files no clock or loop is started, but completion is still
            // forwarded.
            if (playback.DataFrameList.Count > 0)
            {
                this.startTime = playback.DataFrameList.First().Timestamp;
                this.endTime = playback.DataFrameList.Last().Timestamp;

                // The clock stays paused, so playback waits for a Play call.
                elapsedTimer.Pause();
                // For .img files the first timestamp is the indexing time, so a file at index 30
                // sits 30 s in.
                dataFrameIterator = playback.currentFileIterator;
                double skip = (playback.DataFrameList[dataFrameIterator].Timestamp - startTime).TotalSeconds;
                elapsedTimer.SetElapsedSeconds(skip);

                StartPlaybackThread();
            }

            OnPrepareFilesComplete();
        }

        private void Playback_PrepareFilesUpdate(object sender, FileProcessEventArgs e)
        {
            OnPrepareFilesUpdate(e);
        }

        /// <summary>
        /// Requires a prior OpenFile of an .img or .img2 file, since it calls the source directly.
        /// </summary>
        public bool GetSensorInfoForTimestamp(DateTime timestamp, out SensorInfo sensorInfo)
        {
            return playback.GetSensorInfoForTimestamp(timestamp, out sensorInfo);
        }
    }

    /// <summary>
    /// One indexed file: Name is the full path LoadDataFrame opens, and Timestamp both places the
    /// clock and paces the frame's sending.
    /// </summary>
    public class DataFrameInfo
    {
        public DataFrameInfo(int index, string name, DateTime timestamp)
        {
            this.Index = index;
            this.Name = name;
            this.Timestamp = timestamp;
        }

        private int Index { get; }
        public string Name { get; }
        public DateTime Timestamp { get; }
    }

    /// <summary>
    /// All three values are set once in the constructor and never change.
    /// </summary>
    public class VideoFileInfo
    {
        public VideoFileInfo(string name, DateTime startTime, DateTime endTime)
        {
            this.Name = name;
            this.StartTime = startTime;
            this.EndTime = endTime;
        }

        public string Name { get; }
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
    }

    /// <summary>
    /// Immutable; every value is fixed at construction.
    /// </summary>
    public class ProfilerFileInfo
    {
        public ProfilerFileInfo(string filename, float cablePayout, int fileNumber, DateTime timeStamp)
        {
            this.Filename = filename;
            this.CablePayout = cablePayout;
            this.FileNumber = fileNumber;
            this.TimeStamp = timeStamp;
        }

        public string Filename { get; }
        public float CablePayout { get; }
        public int FileNumber { get; }
        public DateTime TimeStamp { get; }
    }
}
