/*
 * Tests for reading, playing and writing scan files through PlaybackManager, IMGPlayback,
 * IMG2Playback, PSTFileSave and ConfigurationFile. xUnit makes a new instance for each test, so
 * each gets its own temporary folder and manager. The manager's DataUpdate handler records every
 * frame played, with the milliseconds elapsed, so tests can check order and pacing. onFrame lets a
 * test pause, rewind or fast-forward from inside that handler. Open waits for PrepareFilesComplete
 * before the test goes on, and Dispose closes the manager before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ProfilerLib;
using ProfilerLib.Data;
using ProfilerLib.Device;
using ProfilerLib.PipeProfiler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit calls Dispose after each test in this class.
    /// </summary>
    public class ScanFileTests : IDisposable
    {
        /// <summary>
        /// Created in the field initialiser, so a fresh folder exists before the constructor runs.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scans" + Guid.NewGuid().ToString("N"))).FullName;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<long> times = new List<long>();
        /// <summary>
        /// frames and times are appended together under one lock, so index i in each belongs to the
        /// same frame.
        /// </summary>
        readonly List<FullDataFrame> frames = new List<FullDataFrame>();
        readonly PlaybackManager manager = new PlaybackManager();
        /// <summary>
        /// Set by PrepareFilesComplete; Open clears it before each open so it cannot see an earlier
        /// completion.
        /// </summary>
        bool indexed;
        /// <summary>
        /// Does nothing until a test replaces it.
        /// </summary>
        Action<int> onFrame = n => { };

        public ScanFileTests()
        {
            manager.PrepareFilesComplete += (s, e) => indexed = true;
            // On the playback thread, so a change made in onFrame falls between the same two frames.
            manager.DataUpdate += (s, e) =>
            {
                // frames.Count is taken after the lock, so onFrame gets the frame's 1-based
                // position.
                lock (frames) { frames.Add((FullDataFrame)e.DataFrame); times.Add(clock.ElapsedMilliseconds); }
                onFrame(frames.Count);
            };
        }

        /// <summary>
        /// Close comes first so playback stops adding frames before the folder goes.
        /// </summary>
        public void Dispose() { manager.Close(); Directory.Delete(folder, true); }

        string In(string name) { return Path.Combine(folder, name); }

        /// <summary>
        /// Checks every 20 ms up to 1500 times, about 30 s. The final assert fails the test if done
        /// never became true.
        /// </summary>
        static void Poll(Func<bool> done)
        {
            for (int i = 0; i < 1500 && !done(); i++)
                Thread.Sleep(20);
            Assert.True(done());
        }

        void Open(string name)
        {
            indexed = false;
            // OpenFile must accept the file before the wait for indexing.
            Assert.True(manager.OpenFile(new FileInfo(In(name))));
            Poll(() => indexed);
        }

        [Fact]
        public void ImgFolderIsIndexedAndPlaysFromTheChosenScan()
        {
            // Two scans whose samples are all 1 or all 2, so a played frame shows which file it
            // came from.
            for (int i = 1; i <= 2; i++)
            {
                // IMGFile.cs's layout: info block at 16 (24 bytes), payout at 68, pitch and roll at 340, samples at 368.
                byte[] file = new byte[368].Concat(Enumerable.Repeat((byte)i, 400 * 50)).ToArray();
                // Copies the raw bytes of any primitive array into the file at the given offset.
                Action<int, Array> put = (at, v) => Buffer.BlockCopy(v, 0, file, at, Buffer.ByteLength(v));
                put(0, new[] { (byte)'I', (byte)'M' });
                // The info-size word packs the 24-byte info size in its low 16 bits and 50 in its
                // high bits: 24 + (50 << 16) = 3276824. The 50 comes back as Samples.
                put(12, new[] { 368, 24 + (50 << 16), 400, 0, 400 * 50 }); // offset, info size, samples, sectors, data size
                // Payout 10 for the first scan and 20 for the second.
                put(68, new[] { i * 10f });
                // 90° and -45° come back in radians, 1.5708 and -0.7854.
                put(340, new[] { 90f, -45f });
                if (i == 2) put(84, Enumerable.Repeat((byte)'A', 256).ToArray()); // title and notes fill their fields
                File.WriteAllBytes(In(i + ".img"), file);
                // 1x.img keeps only 40 bytes and 2x.img loses its first byte.
                File.WriteAllBytes(In(i + "x.img"), i == 1 ? file.Take(40).ToArray() : file.Skip(1).ToArray()); // truncated; no scan
                put(16, new[] { (ushort)(i == 1 ? 100 : 400) }); // a longer info block, cut short: its pitch (31) or payout (32) past the end
                // Only 31.img appears in the index below.
                File.WriteAllBytes(In("3" + i + ".img"), file.Take(400).ToArray());
            }

            Open("2.img");
            // The chosen file is shown at once as frame 0: all 2s, 400 × 50 bytes, 50 samples.
            Assert.Equal(new object[] { (byte)2, 400 * 50, (ushort)50 }, new object[] { frames[0].Data[0], frames[0].Data.Length, ((ScanningParameters)frames[0].Settings).Samples });
            // The index is in name order and leaves out the damaged files and 32.img.
            Assert.Equal(new[] { In("1.img"), In("2.img"), In("31.img") }, manager.DataFrameList.Select(f => f.Name));
            SensorInfo sensor;
            Assert.True(manager.GetSensorInfoForTimestamp(manager.DataFrameList[1].Timestamp, out sensor));
            // The second entry is 2.img, so the payout is 20.
            Assert.Equal(new[] { 20, 1.5708, -0.7854 }, new[] { sensor.CablePayout, Math.Round(sensor.Pitch, 4), Math.Round(sensor.Roll, 4) });

            manager.Play();
            Poll(() => frames.Count >= 2);
            // The first frame Play sends is 2.img again.
            Assert.Equal(2, frames[1].Data[0]);
            Assert.Equal(2, OpenTwice(new IMGPlayback(), In("2.img")).Count); // one reading a scan

            // A folder whose only scan is empty has nothing to play.
            Directory.CreateDirectory(In("empty"));
            // A zero-length scan.
            File.WriteAllBytes(In("empty/0.img"), new byte[0]);
            Open("empty/0.img");
            Assert.Empty(manager.DataFrameList);
        }

        // Opens the file twice with one playback and returns its sensor readings.
        static List<SensorInfo> OpenTwice(BasePlayback playback, string file)
        {
            // An AutoResetEvent, so the second wait needs a second completion.
            AutoResetEvent done = new AutoResetEvent(false);
            playback.PrepareFilesComplete += (s, e) => done.Set();
            DataFrame frame;
            for (int i = 0; i < 2; i++)
            {
                playback.OpenFile(new FileInfo(file), out frame);
                Assert.True(done.WaitOne(30000));
            }
            // Read after the second open. The count shows whether reopening added readings again.
            return playback.SensorData;
        }

        [Fact]
        public void PlaybackPacesPlayPauseFastForwardAndRewindFromTheChosenFile()
        {
            // Eight scans one second apart, each filled with its own index, so a frame's first
            // byte gives its scan.
            for (int i = 0; i < 8; i++)
            {
                IMG2File file = new IMG2File() { TimeStamp = new DateTime(2024, 5, 6, 7, 8, i) };
                file.SetData(new ScanningParameters(), Enumerable.Repeat((byte)i, 400 * 208).ToArray());
                file.Save(In(i.ToString("0000000") + ".img2"));
            }
            // bad.img2 is 100 bytes of zeros, too short to be a scan.
            File.WriteAllBytes(In("bad.img2"), new byte[100]);
            int progress = 0;
            manager.PrepareFilesProgressUpdate += (s, e) => progress = e.CurrentFile;
            // n is the frame count, with the frame shown on opening as 1.
            onFrame = n =>
            {
                if (n == 3) manager.Pause();
                if (n == 6) manager.Rewind(true);
                if (n == 14) manager.FastForward(true);
            };

            Open("0000002.img2");
            // All 9 files, bad.img2 included, are counted in progress, but only 8 are indexed.
            Assert.Equal(new[] { 9, 8, 1 }, new[] { progress, manager.DataFrameList.Count, frames.Count }); // the chosen scan at once
            manager.Play();
            Poll(() => frames.Count == 3);
            // 1.5 s is longer than one scan's 1 s period, so an unchanged count shows the pause
            // held.
            Thread.Sleep(1500);
            Assert.Equal(3, frames.Count); // paused
            manager.FastForward(true); // from the pause
            // Rewound to the first scan it pauses there, and Play plays on from it; fast-forwarded to the last, it
            // pauses there, and Rewind runs back from it.
            Poll(() => frames.Count == 12);
            Thread.Sleep(600);
            manager.Play();
            Poll(() => frames.Count == 20);
            Thread.Sleep(600);
            manager.Rewind(true);
            Poll(() => frames.Count >= 22);
            manager.Close();
            int count = frames.Count;
            Thread.Sleep(600);
            Assert.Equal(count, frames.Count); // closed
            // Trace: 2 on opening, then 2 and 3 before the pause. Fast-forward gives 4, 5, 6, and
            // at frame 6 the rewind runs 5 to 0 and pauses. Play gives 0, then 1, where frame 14
            // fast-forwards through 2 to 7 and pauses. The last Rewind gives 7 and 6.
            Assert.Equal(new[] { 2, 2, 3, 4, 5, 6, 5, 4, 3, 2, 1, 0, 0, 1, 2, 3, 4, 5, 6, 7, 7, 6 }, frames.Take(22).Select(f => (int)f.Data[0]));

            // Scans 1 s apart: Play takes a second for each, fast-forward and rewind a tenth.
            long play = times[2] - times[1];
            // Played frames follow the scans' 1 s spacing, so at least 800 ms apart.
            Assert.True(play >= 800, "play " + play);
            // Two fast-forward steps averaged, then three rewind steps. Each must be at least 50
            // ms and at most half a play step.
            Assert.InRange((times[5] - times[3]) / 2.0, 50, play / 2);
            Assert.InRange((times[8] - times[5]) / 3.0, 50, play / 2);

            // A text file is refused. A .pst name is accepted even though no such file exists, and
            // no frame follows.
            Assert.False(manager.OpenFile(new FileInfo(In("notes.txt"))));
            Assert.True(manager.OpenFile(new FileInfo(In("x.pst"))));
            Assert.Equal(count, frames.Count);
            Assert.Equal(8, OpenTwice(new IMG2Playback(), In("0000002.img2")).Count); // one reading a scan

            // Close ends a loop waiting 3 s for the next scan.
            IMG2File far = new IMG2File() { TimeStamp = new DateTime(2024, 5, 6, 7, 8, 10) };
            far.SetData(new ScanningParameters(), new byte[400 * 208]);
            far.Save(In("0000008.img2"));
            manager.Pause();
            Open("0000007.img2");
            manager.Play();
            Poll(() => frames.Count == count + 2); // the chosen scan at once, then played
            // Closing while that wait runs must stop it: no frame arrives in the next 2 s.
            manager.Close();
            Thread.Sleep(2000);
            Assert.Equal(count + 2, frames.Count);
        }

        [Fact]
        public void PstFilesRollOverAndCarryTheirPingCount()
        {
            DateTime t0 = new DateTime(2024, 5, 6, 7, 8, 0);
            // Autosave writes into the test folder, and the serial number goes into each header.
            PSTFileSave save = new PSTFileSave() { AutosaveEnabled = true, AutosavePath = folder, SerialNumber = 1234, DeviceInfo = new PipeProfilerDeviceInfo() };
            // 1001 frames one second apart. The first file holds 1000 frames and the last one
            // starts a second file.
            for (int i = 0; i <= 1000; i++)
                Assert.True(save.SaveData(new FullDataFrame(t0.AddSeconds(i), new ScanningParameters(), new byte[4])));
            save.StopSaving();

            // A 58-byte header (ID, version, time, ping count, serial, device block), then 70 bytes a frame.
            string first = In(t0.ToString("d MMM yyyy H_m_s") + ".pst");
            byte[] a = File.ReadAllBytes(first), b = File.ReadAllBytes(In(t0.AddSeconds(1000).ToString("d MMM yyyy H_m_s") + ".pst"));
            Func<int, string> tag = at => System.Text.Encoding.ASCII.GetString(a, at, 2);
            // ID at 0, the start time's ticks at 9, ping count at 17, serial at 21 and the device
            // block tag at 23. The first frame's tag follows at 58. So 58 + 1000 × 70 = 70058
            // bytes, and the second file holds one frame in 128 bytes.
            Assert.Equal(new object[] { "ME", t0.Ticks, 1000, (ushort)1234, "IP", "DH", 58 + 1000 * 70, 1, 58 + 70 },
                new object[] { tag(0), BitConverter.ToInt64(a, 9), BitConverter.ToInt32(a, 17), BitConverter.ToUInt16(a, 21), tag(23), tag(58), a.Length, BitConverter.ToInt32(b, 17), b.Length });

            Assert.True(new PSTFile(new FileInfo(first)).ReadHeader());
            // ReadHeader returns false for a file that does not exist.
            Assert.False(new PSTFile(new FileInfo(In("none.pst"))).ReadHeader());
        }

        [Fact]
        public void ConfigurationSavedIsLoadedAgain()
        {
            ConfigurationFile config = new ConfigurationFile();
            // Load must succeed whether or not a saved configuration is already present.
            Assert.True(config.Load());
            // The file lives in the home folder; whatever was there is put back.
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Northwind Profiler"), path = Path.Combine(home, "config.xml");
            // The existing file's bytes are kept so finally can restore them.
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The current culture is kept so finally can restore it for later tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                ScanningParameters p = new ScanningParameters() { ArcSize = ArcSize.arc180Degree, StepSize = StepSize.step18Degree, TxPower = 6 };
                p.SetRange(2.5, 300, 1480);
                // Settings are stored against the device's serial number, 4321.
                config.SetPipeProfilerConfiguration(new PipeProfilerDevice(new NetworkID() { SerialNumber = 4321 }),
                    new PipeProfilerConfiguration() { ScanningParameters = p, CableCounterTicksPerMetre = 250.5, HeadAlignment = HeadAlignment.Backward });
                config.SetPlaybackConfiguration(new PlaybackConfiguration() { ChosenPaletteFile = new FileInfo(In("sea.pal")), PaletteGain = 0.75f });
                Assert.True(config.Save());

                // Read back where the decimal separator is a comma.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                ConfigurationFile again = new ConfigurationFile();
                PipeProfilerConfiguration c;
                Assert.True(again.Load());
                // No configuration was saved for serial 1.
                Assert.False(again.GetPipeProfilerConfiguration(1, out c));
                Assert.True(again.GetPipeProfilerConfiguration(4321, out c));
                ScanningParameters s = c.ScanningParameters;
                PlaybackConfiguration palette = again.GetPlaybackConfiguration();
                // Every value, decimals included, must read back unchanged under the comma-decimal
                // culture.
                Assert.Equal(new object[] { ArcSize.arc180Degree, StepSize.step18Degree, (byte)6, p.Samples, p.Range, 1480.0, 250.5, HeadAlignment.Backward, In("sea.pal"), 0.75f },
                    new object[] { s.ArcSize, s.StepSize, s.TxPower, s.Samples, s.Range, s.VOS, c.CableCounterTicksPerMetre, c.HeadAlignment, palette.ChosenPaletteFile.FullName, palette.PaletteGain });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                // The kept file is put back; if there was none, the one written here is deleted.
                if (kept != null)
                    File.WriteAllBytes(path, kept);
                else
                    File.Delete(path);
                // The folder is removed only if the test's file was the only thing in it.
                if (!Directory.EnumerateFileSystemEntries(home).Any())
                    Directory.Delete(home);
            }
        }
    }
}
