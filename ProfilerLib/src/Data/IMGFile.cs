/*
 * Reads .img scan files. Load reads the whole file into memory and walks a fixed little-endian
 * layout: a header whose info block size sits at byte 16, status fields, title, notes and
 * attitude, then jumps to the stored data offset and reads the raw swath into a SwathByte with
 * fixed ScanningParameters. The static LoadCablePayout and LoadSensorData seek straight to a few
 * header fields without reading the data, for fast indexing, and accept a file only if it is at
 * least 368 bytes and starts with "IM".
 */
using System;
using System.IO;
using System.Text;

using ProfilerLib.PipeProfiler;

namespace ProfilerLib.Data
{
    class IMGFile
    {
        /// <summary>
        /// Set at the start of Load, even if the load then fails.
        /// </summary>
        string filename = "";

        MarineLib.Data.SwathByte swath = null;

        ScanningParameters settings = new ScanningParameters();

        ushort pulseWidth;
        int vos;

        /// <summary>
        /// Replaced on every Load so values from an earlier file don't carry over.
        /// </summary>
        public SensorData SensorData { get; set; }

        public string Title { get; set; }
        public string Notes { get; set; }

        public DateTime TimeStamp { get; set; }

        public string Filename
        {
            get { return this.filename; }
        }

        public MarineLib.Data.SwathByte Swath
        {
            get { return swath; }
        }

        public ScanningParameters Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Returns false if the file can't be read, the info block is under 24 bytes, a read runs
        /// past the end, or the data size doesn't match the resolution.
        /// </summary>
        public bool Load(string filename)
        {
            this.filename = filename;

            byte[] memFile = null;
            SensorData = new ProfilerLib.PipeProfiler.SensorData();
            try
            {
                memFile = File.ReadAllBytes(filename);
            }
            catch (ArgumentException e)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                return false;
            }
            catch (IOException e)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                return false;
            }

            // Parsing from a byte array means the file handle is released before any field is
            // read.
            MemoryStream ms = new MemoryStream(memFile);
            // leaveOpen is true, so the finally block closes the memory stream on its own.
            BinaryReader br = new BinaryReader(ms, Encoding.Default, true);
            try
            {
                // The tag bytes are read but validity is decided by infoSize and the data-size
                // check instead.
                byte[] mScanTest = br.ReadBytes(2);
                string mScanTestStr = ASCIIEncoding.ASCII.GetString(mScanTest);

                br.BaseStream.Seek(2, SeekOrigin.Current);
                uint reserved0 = br.ReadUInt32();
                br.BaseStream.Seek(4, SeekOrigin.Current);
                uint offset = br.ReadUInt32();
                // The info block starts at byte 16 and its fixed fields span 24 bytes (16 to 40);
                // any extra bytes are skipped below.
                ushort infoSize = br.ReadUInt16();
                // Below 24 the skip count would be negative; this return still runs the finally
                // block.
                if (infoSize < 24)
                {
                    return false;
                }
                ushort noOfSample = br.ReadUInt16();
                ushort noOfSector = br.ReadUInt16();
                ushort reserved1 = br.ReadUInt16();
                ushort reserved2 = br.ReadUInt16();
                br.BaseStream.Seek(2, SeekOrigin.Current);
                uint workingSize = br.ReadUInt32();
                ushort reserved3 = br.ReadUInt16();
                ushort reserved4 = br.ReadUInt16();
                ushort rawDataConfig = br.ReadUInt16();
                ushort reserved5 = br.ReadUInt16();

                //Clear remaining Contents
                byte[] reserved6 = br.ReadBytes(infoSize - 24);

                //MScan Status
                ushort pingNiu = br.ReadUInt16();
                // Reads past the end throw EndOfStreamException, an IOException, so a truncated
                // header makes Load return false.
                br.BaseStream.Seek(2, SeekOrigin.Current);
                int transmitLevel = br.ReadInt32();
                // Stored as a whole number and divided by 1000: 5000 gives 5.0.
                double range = br.ReadInt32() / 1000.0;
                int timeDelay = br.ReadInt32();
                int repetitionPeriod = br.ReadInt32();
                int timeVariedGain = br.ReadInt32();
                int absoluteEncoderCount = br.ReadInt32();
                // With infoSize 24 this is byte 68, the same position LoadCablePayout seeks to.
                SensorData.CablePayout = br.ReadSingle();
                int status = br.ReadInt32();

                // The single is truncated to a whole ushort before it is kept as pulse width.
                float temperatureOrPulseWidth = (UInt16)br.ReadSingle();
                pulseWidth = (UInt16)temperatureOrPulseWidth;
                vos = br.ReadInt32();

                // 60 bytes of title, cut at the first zero byte, or all 60 if none; bytes above
                // 127 decode as '?'.
                byte[] titleUTF8 = br.ReadBytes(60);
                int j;
                for (j = 0; j < titleUTF8.Length; j++)
                {
                    if (titleUTF8[j] == 0x00)
                    {
                        break;
                    }
                }

                Title = ASCIIEncoding.ASCII.GetString(titleUTF8, 0, j);

                // 196 bytes of notes, ending at byte 340 for a 24-byte info block.
                byte[] noteUTF8 = br.ReadBytes(196);
                for (j = 0; j < noteUTF8.Length; j++)
                {
                    if (noteUTF8[j] == 0x00)
                    {
                        break;
                    }
                }
                Notes = ASCIIEncoding.ASCII.GetString(noteUTF8, 0, j);

                float pitch = br.ReadSingle();
                // Degrees to radians: 90 becomes about 1.5708.
                SensorData.Pitch = (float)(pitch / 180.0 * Math.PI);
                float roll = br.ReadSingle();
                SensorData.Roll = (float)(roll / 180.0 * Math.PI);
                float heading = br.ReadSingle();
                int batteryVoltage = br.ReadInt32();
                int motorTemperature = br.ReadInt32();
                int casingTemperature = br.ReadInt32();
                int leakSensor = br.ReadInt32();

                // The data offset is absolute from the file start, independent of the header
                // layout.
                br.BaseStream.Seek(offset, SeekOrigin.Begin);
                // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so
                // a short file is caught by the size check below.
                byte[] data = br.ReadBytes((int)workingSize);

                // Every file is treated as a full 360-degree radial scan: Arc 2π with OffsetAngle
                // π.
                swath = new MarineLib.Data.SwathByte()
                {
                    Range = range,
                    Arc = 2 * Math.PI,
                    OffsetAngle = Math.PI,
                    RangeCells = noOfSample,
                    Sectors = noOfSector,
                    SwathOrder = MarineLib.SwathOrder.Radial,
                    Data = data
                };

                // Only Samples comes from the file; step, arc and centre are fixed.
                this.settings.Samples = noOfSample;
                this.settings.StepSize = StepSize.step09Degree;
                this.settings.ArcSize = ArcSize.arc360Degree;
                this.settings.CentreAngle = CentreAngle.centre180Degree;
            }
            catch (IOException e)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                return false;
            }
            catch (ArgumentException e)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to read file (" + filename + ")  - " + e.Message);
                return false;
            }
            finally
            {
                br.Close();
                ms.Close();
            }

            // Sectors times samples must equal the bytes read: 400 sectors of 500 samples need
            // exactly 200000.
            if ((swath.Sectors * swath.RangeCells) != swath.Data.Length)
            {
                MarineLib.Logger.Logger.Instance.WriteLine("Failed to load " + filename + " - data/resolution mismatch");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the tag and three header fields are read; the caller supplies the timestamp, and
        /// temperature and supply voltage are set to 0.
        /// </summary>
        public static bool LoadSensorData(string filename, out SensorInfo sensorInfo, DateTime timestamp)
        {
            sensorInfo = null;

            FileInfo fileInfo = new FileInfo(filename);
            // A file shorter than the header (368 bytes with a 24-byte info block) is no scan.
            if (fileInfo.Exists && fileInfo.Length >= 368)
            {
                // A missing "IM" tag doesn't stop the reads; it only makes the method return
                // false.
                bool valid = false;

                FileStream fs;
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

                // Disposing the reader also closes the file stream.
                using (BinaryReader br = new BinaryReader(fs))
                {
                    byte[] tag = br.ReadBytes(2);
                    if (tag[0] == (byte)'I' && tag[1] == (byte)'M')
                        valid = true;

                    try
                    {
                        br.BaseStream.Seek(16, SeekOrigin.Begin);
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                    ushort infoSize = br.ReadUInt16();
                    float cablePayout, pitch, roll;

                    try
                    {
                        // The field is found relative to the info size: 24 gives byte 68, 32 gives
                        // byte 76.
                        br.BaseStream.Seek(68 + (infoSize - 24), SeekOrigin.Begin);
                        cablePayout = br.ReadSingle();
                    }
                    catch (IOException)
                    {
                        return false;
                    }

                    try
                    {
                        // Pitch and roll follow the 60-byte title and 196-byte notes, at 340 for a
                        // 24-byte info block.
                        br.BaseStream.Seek(340 + (infoSize - 24), SeekOrigin.Begin);
                        pitch = br.ReadSingle();
                        roll = br.ReadSingle();
                    }
                    catch (IOException)
                    {
                        return false;
                    }

                    // Filled even when the tag check failed; only the return value reports that.
                    sensorInfo = new SensorInfo()
                    {
                        Pitch = (float)(pitch / 180.0 * Math.PI),
                        Roll = (float)(roll / 180.0 * Math.PI),
                        SupplyVoltage = 0,
                        Temperature = 0,
                        CablePayout = cablePayout,
                        Timestamp = timestamp
                    };
                }

                return valid;
            }

            return false;
        }

        /// <summary>
        /// Reads only the tag and cable payout.
        /// </summary>
        public static bool LoadCablePayout(string filename, out float cablePayout, out DateTime timeStamp)
        {
            cablePayout = 0;
            // The returned timeStamp is always the current time; the file's time is not read.
            timeStamp = DateTime.Now;

            FileInfo fileInfo = new FileInfo(filename);
            // A file shorter than the header (368 bytes with a 24-byte info block) is no scan.
            if (fileInfo.Exists && fileInfo.Length >= 368)
            {
                bool valid = false;

                FileStream fs;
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
                    byte[] tag = br.ReadBytes(2);
                    if (tag[0] == (byte)'I' && tag[1] == (byte)'M')
                        valid = true;

                    try
                    {
                        br.BaseStream.Seek(16, SeekOrigin.Begin);
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                    ushort infoSize = br.ReadUInt16();

                    try
                    {
                        br.BaseStream.Seek(68 + (infoSize - 24), SeekOrigin.Begin);
                        cablePayout = br.ReadSingle();
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }

                return valid;
            }

            return false;
        }
    }
}
