/*
 * Writes and reads one scan file. Save writes the header, a device block through
 * PipeProfilerDeviceInfo, a settings block through ScanningParameters and then the sweep bytes.
 * Load reads the same layout back field by field, rebuilds Swath through CreateSwath and checks
 * that its size matches. Save writes Swath.Data, so SetData or Load must come before it.
 * LoadCablePayout and LoadSensorData open the file and read only the header, through the same
 * ReadHeader that Load uses on the in-memory bytes.
 */
using System;
using System.IO;
using System.Linq;

using ProfilerLib.Data.IMG2;
using ProfilerLib.PipeProfiler;

namespace ProfilerLib.Data
{
    /// <summary>
    /// One .img2 scan as ProfilerConsole saves it, little-endian as BinaryWriter writes:
    /// the tag "IMG2" (0), the timestamp in ticks (4), the sensor values (12: motor position,
    /// orientation, pitch, roll, temperature, bearing, depth, supply voltage, cable payout at 42),
    /// the DAQ type (50), the device block PipeProfilerDeviceInfo writes (51), the settings block
    /// ScanningParameters writes, then the sweep, one ping of Samples bytes after another.
    /// </summary>
    public class IMG2File
    {
        /// <summary>
        /// ReadHeader compares the first four bytes of a file against this tag.
        /// </summary>
        private static readonly byte[] fileTag = { (byte)'I', (byte)'M', (byte)'G', (byte)'2' };

        public SensorData SensorData { get; set; } = new SensorData();

        public Version UWUFirmwareVersion { get; set; } = new Version();
        public ushort UWUSN { get; set; }
        public UWUType UWUType { get; set; }

        public Version DAQFirmwareVersion { get; set; } = new Version();
        public ushort DAQSN { get; set; }
        public DAQType DAQType { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Replaced only by SetData and Load.
        /// </summary>
        public ScanningParameters Settings { get; private set; } = new ScanningParameters();

        /// <summary>
        /// Null until SetData or Load has run.
        /// </summary>
        public MarineLib.Data.SwathByte Swath { get; private set; }

        /// <summary>
        /// Keeps a copy of the settings, so later changes to the device's configuration do not
        /// reach this scan.
        /// </summary>
        public void SetData(ScanningParameters settings, byte[] data)
        {
            Settings = (ScanningParameters)settings.Clone();
            // CreateSwath uses the cloned settings, so Swath and Settings describe the same
            // geometry.
            Swath = CreateSwath(Settings, data);
        }

        public bool Save(string filename)
        {
            try
            {
                using (BinaryWriter bw = new BinaryWriter(File.Create(filename)))
                {
                    bw.Write(fileTag);
                    // Only the ticks are stored, not the DateTime kind, so a loaded TimeStamp has
                    // an unspecified kind.
                    bw.Write(TimeStamp.Ticks);

                    // The order and widths must match ReadHeader: motor position 2 bytes,
                    // orientation 4, six 4-byte floats and an 8-byte payout. This puts the DAQ
                    // type byte at offset 50.
                    bw.Write(SensorData.MotorPosition);
                    bw.Write((int)SensorData.Orientation);
                    bw.Write(SensorData.Pitch);
                    bw.Write(SensorData.Roll);
                    bw.Write(SensorData.Temperature);
                    bw.Write(SensorData.Bearing);
                    bw.Write(SensorData.Depth);
                    bw.Write(SensorData.SupplyVoltage);
                    bw.Write(SensorData.CablePayout);

                    bw.Write((byte)DAQType);

                    // Load parses this block by hand rather than through PipeProfilerDeviceInfo,
                    // so any change to the block's layout needs a matching change in Load.
                    new PipeProfilerDeviceInfo()
                    {
                        UWUSerialNumber = UWUSN,
                        UWUFirmwareVersion = UWUFirmwareVersion,
                        UWUType = UWUType,
                        DAQSerialNumber = DAQSN,
                        DAQFirmwareVersion = DAQFirmwareVersion
                    }.Save(bw);

                    // Load also parses this block by hand, in the same field order.
                    Settings.Save(bw);

                    // The sweep has no length field. Load takes every byte after the settings
                    // block as sweep data.
                    bw.Write(Swath.Data);
                }
            }
            catch (IOException e)
            {
                // Only I/O and access errors are logged and turned into false. Other exceptions
                // propagate to the caller.
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to save file (" + filename + ")  - " + e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to save file (" + filename + ")  - " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when the file cannot be read, is not an .img2 scan, or its sweep is not
        /// the pings times samples its settings give.
        /// </summary>
        public bool Load(string filename)
        {
            byte[] memFile;
            try
            {
                // The whole file is read into memory, and all parsing then works on a MemoryStream
                // over it.
                memFile = File.ReadAllBytes(filename);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                return false;
            }

            using (BinaryReader br = new BinaryReader(new MemoryStream(memFile)))
            {
                try
                {
                    DateTime timeStamp;
                    SensorData sensorData;
                    // False when the first four bytes are not the tag. The object's properties are
                    // then unchanged.
                    if (!ReadHeader(br, out timeStamp, out sensorData))
                        return false;

                    TimeStamp = timeStamp;
                    SensorData = sensorData;
                    // This is the byte at offset 50, immediately after the sensor values.
                    DAQType = (DAQType)br.ReadByte();

                    // Device block
                    if (br.ReadByte() != 0x49 || br.ReadByte() != 0x50)
                        return false;
                    // An 8-byte value is read and discarded so that the fields after it line up.
                    br.ReadInt64();
                    UWUSN = br.ReadUInt16();
                    // The firmware version is stored as two ints, taken as major then minor.
                    UWUFirmwareVersion = new Version(br.ReadInt32(), br.ReadInt32());
                    UWUType = (UWUType)br.ReadByte();
                    DAQSN = br.ReadUInt16();
                    // Example: major 2, minor 1, revision 7 gives Version(2, 1, 0, 7), while
                    // revision −1 gives Version(2, 1).
                    int major = br.ReadInt32();
                    int minor = br.ReadInt32();
                    int revision = br.ReadInt32();
                    // A version without a revision is written with -1.
                    DAQFirmwareVersion = revision < 0 ? new Version(major, minor) : new Version(major, minor, 0, revision);

                    // Settings block
                    if (br.ReadByte() != 0x53 || br.ReadByte() != 0x50)
                        return false;
                    // Four bytes are read and discarded before the settings fields.
                    br.ReadInt32();
                    // The initializer runs its reads in the written order, which must follow what
                    // Settings.Save writes.
                    ScanningParameters settings = new ScanningParameters()
                    {
                        Samples = br.ReadUInt16(),
                        Oversamples = br.ReadByte(),
                        StepSize = (StepSize)br.ReadByte(),
                        ArcSize = (ArcSize)br.ReadByte(),
                        CentreAngle = (CentreAngle)br.ReadByte(),
                        PulseWidth = (PulseWidth)br.ReadByte(),
                        RepeatRate = (RepeatRate)br.ReadByte(),
                        SampleRate = br.ReadUInt16(),
                        TxPower = br.ReadByte()
                    };
                    // The next two doubles in the file go to SetRangeAndVOS in the order they were
                    // read.
                    settings.SetRangeAndVOS(br.ReadDouble(), br.ReadDouble());
                    Settings = settings;

                    // Everything from the current position to the end of the file is the sweep.
                    byte[] data = br.ReadBytes((int)(memFile.Length - br.BaseStream.Position));
                    Swath = CreateSwath(settings, data);
                }
                catch (Exception e) when (e is IOException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                    return false;
                }
            }

            // The sweep must be exactly one Samples-byte ping per sector, for example 200 pings ×
            // 500 samples = 100000 bytes. When this check fails, the object's properties already
            // hold the file's values.
            if ((Swath.Sectors * Swath.RangeCells) != Swath.Data.Length)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to load " + filename + " - data/resolution mismatch");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the tag, timestamp and cable payout only.
        /// </summary>
        public static bool LoadCablePayout(string filename, out float cablePayout, out DateTime timeStamp)
        {
            cablePayout = 0;
            SensorData sensorData;
            if (LoadHeader(filename, out timeStamp, out sensorData))
            {
                // The payout is stored as a double and narrowed to float here.
                cablePayout = (float)sensorData.CablePayout;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the tag, timestamp and sensor values only. Pitch and roll stay in radians.
        /// </summary>
        public static bool LoadSensorData(string filename, out SensorInfo sensorInfo)
        {
            sensorInfo = null;
            DateTime timeStamp;
            SensorData sensorData;
            if (LoadHeader(filename, out timeStamp, out sensorData))
            {
                sensorInfo = new SensorInfo()
                {
                    Timestamp = timeStamp,
                    Pitch = sensorData.Pitch,
                    Roll = sensorData.Roll,
                    Temperature = sensorData.Temperature,
                    SupplyVoltage = sensorData.SupplyVoltage,
                    CablePayout = sensorData.CablePayout
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// The sweep as IMGFile builds a scan: one ping after another (Radial), the arc and its
        /// centre as angles, so a 360° sweep about 180° gives arc 2π and offset π.
        /// </summary>
        private static MarineLib.Data.SwathByte CreateSwath(ScanningParameters settings, byte[] data)
        {
            // Sectors, the pings from GetNumberOfPings, and RangeCells, the samples per ping,
            // together fix how large Data must be. Load checks exactly that product.
            return new MarineLib.Data.SwathByte()
            {
                Range = settings.Range,
                Arc = ProfilerDeviceHelper.GetArcSizeDegrees(settings.ArcSize) / 180.0 * Math.PI,
                OffsetAngle = ProfilerDeviceHelper.GetCentreAngleDegrees(settings.CentreAngle) / 180.0 * Math.PI,
                RangeCells = settings.Samples,
                Sectors = ProfilerDeviceHelper.GetNumberOfPings(settings.ArcSize, settings.CentreAngle, settings.StepSize),
                SwathOrder = MarineLib.SwathOrder.Radial,
                Data = data
            };
        }

        /// <summary>
        /// Opens the file itself and returns false for open or read errors, including a file
        /// shorter than the header.
        /// </summary>
        private static bool LoadHeader(string filename, out DateTime timeStamp, out SensorData sensorData)
        {
            timeStamp = DateTime.MinValue;
            sensorData = null;
            try
            {
                using (BinaryReader br = new BinaryReader(File.OpenRead(filename)))
                {
                    return ReadHeader(br, out timeStamp, out sensorData);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The reader must be at the start of the file. On success it is left at offset 50, where
        /// Load continues with the DAQ type. On a tag mismatch the out values stay MinValue and
        /// null.
        /// </summary>
        private static bool ReadHeader(BinaryReader br, out DateTime timeStamp, out SensorData sensorData)
        {
            timeStamp = DateTime.MinValue;
            sensorData = null;

            // A file shorter than four bytes yields fewer bytes here, and the comparison fails
            // instead of throwing.
            if (!br.ReadBytes(fileTag.Length).SequenceEqual(fileTag))
                return false;

            // Ticks outside DateTime's range throw ArgumentOutOfRangeException, an
            // ArgumentException, which callers catch.
            timeStamp = new DateTime(br.ReadInt64());
            sensorData = new SensorData()
            {
                MotorPosition = br.ReadUInt16(),
                Orientation = (MarineLib.Orientation)br.ReadInt32(),
                Pitch = br.ReadSingle(),
                Roll = br.ReadSingle(),
                Temperature = br.ReadSingle(),
                Bearing = br.ReadSingle(),
                Depth = br.ReadSingle(),
                SupplyVoltage = br.ReadSingle(),
                CablePayout = br.ReadDouble()
            };

            return true;
        }
    }
}
