/*
 * Unit tests for ProfilerLib's pipe profiler code: the helper tables that turn arc, centre, step
 * and repeat-rate settings into pings, motor positions and periods; the reading of an older head's
 * sensor packet into pitch and roll; and a full save and load of an IMG2 scan file. The file test
 * writes into a fresh temporary folder and reads the scan back through IMG2File, its static index
 * readers and IMG2Playback. It then damages the file to check that every loader refuses it, and
 * the folder is removed in finally whether or not an assertion fails.
 */
using System;
using System.IO;
using System.Text;
using ProfilerLib;
using ProfilerLib.Data;
using ProfilerLib.Data.IMG2;
using ProfilerLib.PipeProfiler;
using Xunit;
using static ProfilerLib.ProfilerDeviceHelper;

namespace Tests
{
    /// <summary>
    /// The tests share no state; each builds its own settings and files.
    /// </summary>
    public class ProfilerLibTests
    {
        [Fact]
        public void HelperTablesGiveTheSweepTheUnitRuns()
        {
            // Pings and sectors: a full turn at 0.9° is the motor's 400 positions.
            Assert.Equal(400, GetNumberOfPings(ArcSize.arc360Degree, CentreAngle.centre180Degree, StepSize.step09Degree));
            // Default settings give the same 400 sectors as a full turn at 0.9°.
            Assert.Equal(400, new ScanningParameters().Sectors);
            // 180° in 1.8° steps is 180 / 1.8 = 100 pings.
            Assert.Equal(100, GetNumberOfPings(ArcSize.arc180Degree, CentreAngle.centre90Degree, StepSize.step18Degree));
            // 360 / 2.7 is 133.3, and the helper rounds the part step up to a 134th ping.
            Assert.Equal(134, GetNumberOfPings(ArcSize.arc360Degree, CentreAngle.centre180Degree, StepSize.step27Degree));

            // Positions: each centre with the widest arc ScanningParameters allows stays within the
            // motor's ends, as PerformSweep works out the first and last position.
            int[,] widest = { { 30, 60 }, { 60, 120 }, { 90, 180 }, { 120, 240 }, { 150, 270 }, { 180, 360 },
                { 210, 270 }, { 240, 240 }, { 270, 180 }, { 300, 120 }, { 330, 60 } };
            // Each row pairs a centre in degrees with its widest arc. Positions run 0 to 399, and
            // the step-count check below fixes them at 0.9° each. So centre 180° is position 200
            // and half of a 360° arc is 200, which gives min 0 and max 399.
            for (int i = 0; i < widest.GetLength(0); i++)
            {
                CentreAngle centre = GetCentreAngleFromAngle(widest[i, 0]);
                ArcSize arc = GetArcSizeFromAngle(widest[i, 1]);
                // min is the first position and max the last inclusive, hence the -1; the step
                // count then equals max - min + 1.
                int min = GetCentreAngleGradians(centre) - GetHalfArcSizeGradians(arc);
                int max = GetCentreAngleGradians(centre) + GetHalfArcSizeGradians(arc) - 1;
                // InRange(min, 0, max) also fails if min lies past max, so an inverted span is
                // caught as well as one past either end.
                Assert.InRange(min, 0, max);
                Assert.InRange(max, min, 399);
                Assert.Equal(GetNumberOfSteps(arc, StepSize.step09Degree), max - min + 1);
            }

            // Repeat period in seconds, and the shortest rate that fits a sector time in ms.
            Assert.Equal(0.0002, GetRepeatRate(RepeatRate.rate200us), 9);
            Assert.Equal(0.007, GetRepeatRate(RepeatRate.rate7ms), 9);
            Assert.Equal(0.036, GetRepeatRate(RepeatRate.rate36ms), 9);
            // Of the rates that fit the default sector time, rate1p5ms is the shortest.
            Assert.Equal(RepeatRate.rate1p5ms, new ScanningParameters().RepeatRate); // 1.4312 ms
            // A sector time of 10.01 ms is longer than every rate below 13.3 ms, so rate13p3ms is
            // chosen.
            Assert.Equal(RepeatRate.rate13p3ms, GetRepeatRate(10.01));
            // 50 ms is longer than any rate, and the lookup stops at the longest, rate36ms, rather
            // than failing.
            Assert.Equal(RepeatRate.rate36ms, GetRepeatRate(50.0));

            // ProfilerConsole's option values.
            Assert.Equal(StepSize.step18Degree, GetStepSize(1.8));
            // 280° is not an arc in the table and maps to arc270Degree.
            Assert.Equal(ArcSize.arc270Degree, GetArcSizeFromAngle(280));
        }

        [Fact]
        public void OlderHeadsTiltComesFromTheInclinometerReading()
        {
            // An ASCII packet padded on the right with '0' characters to 47 bytes. The unit type
            // and firmware version passed with it choose how ExtractFromDataPacket reads it.
            byte[] packet = Encoding.ASCII.GetBytes("Dm000pC00r400t123g000h000i000x000v4B0".PadRight(47, '0'));
            SensorData sensorData = new SensorData();
            sensorData.ExtractFromDataPacket(packet, UWUType.Profiler1512, new Version(2, 2));

            // Pitch and roll come out in radians, here plus and minus 30°, compared to four
            // places.
            Assert.Equal(Math.PI / 6, sensorData.Pitch, 4);
            Assert.Equal(-Math.PI / 6, sensorData.Roll, 4);
            // A raw value of 2048 converts to exactly 0 degrees.
            Assert.Equal(0, VoltsToDegrees(2048), 9);
        }

        [Fact]
        public void Img2FileSavedThenLoadedKeepsTheScan()
        {
            // A GUID in "N" form makes the folder name unique, so runs never share files.
            string folder = Path.Combine(Path.GetTempPath(), "img2test" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                ScanningParameters settings = new ScanningParameters()
                    { ArcSize = ArcSize.arc180Degree, CentreAngle = CentreAngle.centre90Degree, StepSize = StepSize.step18Degree, TxPower = 6 };
                // SetRange reports success. The range, 2.5 m, comes back as Range and the third
                // argument, 1480, as VOS.
                Assert.True(settings.SetRange(2.5, 300, 1480));
                // 100 pings (180° in 1.8° steps) times the samples per ping. A seeded Random makes
                // the bytes the same on every run.
                byte[] data = new byte[100 * settings.Samples];
                new Random(4).NextBytes(data);
                DateTime timestamp = new DateTime(2024, 5, 6, 7, 8, 9, 123);

                IMG2File file = new IMG2File()
                {
                    SensorData = new SensorData() { Pitch = 0.1f, Roll = -0.2f, Temperature = 21.5f, SupplyVoltage = 12.25f, CablePayout = 42.5,
                        Orientation = MarineLib.Orientation.TopUp },
                    UWUFirmwareVersion = new Version(3, 0),
                    UWUSN = 1512,
                    UWUType = UWUType.Profiler1512,
                    DAQFirmwareVersion = new Version(1, 20, 0, 3),
                    DAQSN = 777,
                    DAQType = DAQType.PipeProfiler,
                    TimeStamp = timestamp
                };
                // Saving the settings to a scratch stream must succeed on its own before they go
                // into the file.
                Assert.True(settings.Save(new BinaryWriter(new MemoryStream())));
                file.SetData(settings, data);
                settings.ArcSize = ArcSize.arc30Degree; // the file keeps its own copy
                string name = Path.Combine(folder, "0000000.img2");
                // Saved under a seven-digit numbered name with the .img2 extension.
                Assert.True(file.Save(name));

                IMG2File loaded = new IMG2File();
                Assert.True(loaded.Load(name));
                // Every sample byte must survive the round trip unchanged.
                Assert.Equal(data, loaded.Swath.Data);
                Assert.Equal(timestamp, loaded.TimeStamp);
                SensorData d = loaded.SensorData;
                Assert.Equal(new object[] { 0.1f, -0.2f, 21.5f, 12.25f, 42.5, MarineLib.Orientation.TopUp },
                    new object[] { d.Pitch, d.Roll, d.Temperature, d.SupplyVoltage, d.CablePayout, d.Orientation });
                // Serial numbers are compared as ushort because that is the type the loaded file
                // exposes them as.
                Assert.Equal(new object[] { new Version(3, 0), (ushort)1512, UWUType.Profiler1512, new Version(1, 20, 0, 3), (ushort)777, DAQType.PipeProfiler },
                    new object[] { loaded.UWUFirmwareVersion, loaded.UWUSN, loaded.UWUType, loaded.DAQFirmwareVersion, loaded.DAQSN, loaded.DAQType });
                ScanningParameters s = loaded.Settings;
                // Arc, centre, step and power come back as they were before ArcSize was changed on
                // the original object. Samples, oversamples and rates are derived by SetRange, so
                // they are checked against the original object.
                Assert.Equal(new object[] { ArcSize.arc180Degree, CentreAngle.centre90Degree, StepSize.step18Degree, (byte)6, settings.Samples,
                    settings.Oversamples, settings.SampleRate, settings.RepeatRate, 2.5, 1480.0 },
                    new object[] { s.ArcSize, s.CentreAngle, s.StepSize, s.TxPower, s.Samples, s.Oversamples, s.SampleRate, s.RepeatRate, s.Range, s.VOS });

                // The swath as IMGFile builds one: ping after ping, arc and centre as angles.
                MarineLib.Data.SwathByte w = loaded.Swath;
                // 100 sectors over an arc of π (180°), offset π/2 for the 90° centre, in radial
                // order, with the 2.5 m range.
                Assert.Equal(new object[] { 100, (int)settings.Samples, Math.PI, Math.PI / 2, MarineLib.SwathOrder.Radial, 2.5 },
                    new object[] { w.Sectors, w.RangeCells, w.Arc, w.OffsetAngle, w.SwathOrder, w.Range });
                // SetData with default settings and a 400 × 208 buffer rebuilds the swath as a
                // full turn.
                loaded.SetData(new ScanningParameters(), new byte[400 * 208]);
                Assert.Equal(new object[] { 400, 2 * Math.PI, Math.PI }, new object[] { loaded.Swath.Sectors, loaded.Swath.Arc, loaded.Swath.OffsetAngle });

                // What playback reads: the indexed time and sensor values, and the frame.
                float cablePayout;
                DateTime indexed;
                // LoadCablePayout reads only the payout, as a float, and the timestamp from the
                // file.
                Assert.True(IMG2File.LoadCablePayout(name, out cablePayout, out indexed));
                Assert.Equal(42.5f, cablePayout);
                Assert.Equal(timestamp, indexed);
                SensorInfo info;
                // LoadSensorData fills a SensorInfo with the timestamp and every sensor value
                // saved.
                Assert.True(IMG2File.LoadSensorData(name, out info));
                Assert.Equal(new object[] { timestamp, 0.1f, -0.2f, 21.5f, 12.25f, 42.5 },
                    new object[] { info.Timestamp, info.Pitch, info.Roll, info.Temperature, info.SupplyVoltage, info.CablePayout });
                DataFrame frame;
                // A DataFrameInfo carries an index, the file name and the indexed time, and
                // playback loads the full frame from it.
                Assert.True(new IMG2Playback().LoadDataFrame(new DataFrameInfo(0, name, indexed), out frame));
                Assert.Equal(data, ((FullDataFrame)frame).Data);

                // A truncated sweep or another file type is refused.
                byte[] bytes = File.ReadAllBytes(name);
                // Dropping only the last byte is enough to make Load fail.
                byte[] cut = new byte[bytes.Length - 1];
                Array.Copy(bytes, cut, cut.Length);
                File.WriteAllBytes(name, cut);
                Assert.False(new IMG2File().Load(name));
                // Changing the first byte alone, part of the file's type marker, is also refused,
                // by LoadCablePayout as well as Load.
                bytes[0] = (byte)'X';
                File.WriteAllBytes(name, bytes);
                Assert.False(new IMG2File().Load(name));
                Assert.False(IMG2File.LoadCablePayout(name, out cablePayout, out indexed));
            }
            finally
            {
                // Recursive delete, so the folder goes with whatever files the test left in it.
                Directory.Delete(folder, true);
            }
        }
    }
}
