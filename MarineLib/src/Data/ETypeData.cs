#pragma warning disable CS1591
using System;
using System.IO;

namespace MarineLib.Data
{
    /// <summary>
    /// An object to store binary data from an E-Type file.
    /// </summary>
    public class ETypeData : ICloneable
    {
        /// <summary>
        /// Fields are kept in the order LoadFile reads them from the file.
        /// </summary>
        short major;
        short minor;
        short revision;
        short range;
        short vos;
        byte gain;              // tpye byte
        byte power;             // type byte
        double altimeterRange;     // type double	
        byte paletteMin;        // type byte
        byte paletteMax;        // type byte
        bool autosave;          // type bool (char)
        short pulseLength;      // type short
        bool average;           // type bool (byte)
        double time;            // type double
        byte[] data;                // data to import...important!
        short unitID;           // type short
        short UWURevision;          // type short
        double sonarFreq;       // type double
        double xTal;            // type double
        double baseFreq;            // type double
        int iStart;						// type int

        /// <summary>
        /// Returns the angular span of this file's swath image (120).
        /// </summary>
        public float Angle { get { return 120; } }
        /// <summary>
        /// Returned number of sectors in swath.
        /// </summary>
        public int Beams { get { return 120; } }
        /// <summary>
        /// Returns the image array of data (bytes).
        /// </summary>
        public byte[] Data { get { return data; } }
        /// <summary>
        /// Returns the image array of data (ushorts).
        /// </summary>

        public ushort[] DataUShort
        {
            get
            {
                // Each byte is widened to a ushort unchanged. A new array is built on every get,
                // so edits to the result never reach Data. data is null until LoadFile succeeds.
                ushort[] newData = new ushort[data.Length];

                for (int i = 0; i < data.Length; i++)
                {
                    newData[i] = data[i];
                }
                return newData;
            }

        }
        /// <summary>
        /// Returns the range of the sonar data in metres.
        /// </summary>
        public int Range { get { return range; } }
        /// <summary>
        /// The range cell resolution returned by UWU.
        /// RangeCells = Length/RangeResolution
        /// </summary>
        public int RangeCells
        {
            get
            {
                // span is range * baseFreq * 2 / vos, cast to int. For example, range 50, baseFreq
                // 100000 and vos 1500 give 6666. vos must be non-zero for a meaningful value.
                int span = (int)(range * baseFreq * 2d / vos);

                // Divides span by the smallest whole factor that brings it below 512. For example,
                // 6666 / (13 + 1) = 476. A span under 512 is returned unchanged.
                return span / (span / 512 + 1);
            }
        }
        /// <summary>
        /// Returns the version as a string.
        /// </summary>
        public string Version { get { return major.ToString() + "." + minor.ToString() + "." + revision.ToString(); } }
        /// <summary>
        /// Returns the vOS as an int (m/s).
        /// </summary>
        public int VOS { get { return vos; } }
        /// <summary>
        /// Returns the system base frequency.
        /// </summary>
        public double BaseFreq
        {
            get { return baseFreq; }
        }

        /// <summary>
        /// Create an empty E-Type object.
        /// </summary>
        public ETypeData()
        {
        }

        /// <summary>
        /// Load an E-Type file.
        /// </summary>
        /// <param name="filename">The absolute path to the file.</param>
        /// <returns>Returns a bool depending on whether the file was found and read successfully.</returns>
        public bool LoadFile(string filename)
        {
            // Returns false if the file is missing or any read throws. Fields read before a
            // failure keep their new values.
            FileInfo fi = new FileInfo(filename);

            if (fi.Exists)
            {
                BinaryReader br = null;
                try
                {
                    // The header holds three version shorts, range, vos, gain, power, altimeter
                    // range, the two palette bytes, autosave, pulse length, average, extLen and
                    // time. Then come extLen extension bytes, skipped, and the samples. Extension
                    // plus samples always total 65536 bytes.
                    br = new BinaryReader(fi.OpenRead());
                    major = br.ReadInt16();
                    minor = br.ReadInt16();
                    revision = br.ReadInt16();
                    range = br.ReadInt16();
                    vos = br.ReadInt16();
                    gain = br.ReadByte();
                    power = br.ReadByte();
                    altimeterRange = br.ReadDouble();
                    paletteMin = br.ReadByte();
                    paletteMax = br.ReadByte();
                    autosave = br.ReadBoolean();
                    br.ReadByte(); // padding
                    pulseLength = br.ReadInt16();
                    average = br.ReadBoolean();
                    br.ReadByte(); // padding
                    short extLen = br.ReadInt16();
                    time = br.ReadDouble();
                    br.ReadBytes(extLen);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so data
                    // may be shorter than 65536 - extLen.
                    data = br.ReadBytes(65536 - extLen);

                    // One byte sits between the samples and the trailer fields.
                    br.ReadByte();
                    unitID = br.ReadInt16();
                    UWURevision = br.ReadInt16();
                    sonarFreq = br.ReadDouble();
                    xTal = br.ReadDouble();
                    baseFreq = br.ReadDouble();

                    iStart = br.ReadInt32();
                    br.Close();

                    return true;
                }
                catch (Exception)
                {
                    // failed
                    br?.Close();
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Reads a byte array and converts it to a SwathByte structure (conventional data format).
        /// </summary>
        /// <param name="filename">The filename to load.</param>
        /// <returns>A SwathByte datastructure of byte type.</returns>
        public static SwathByte LoadSwathByte(string filename)
        {
            // Returns null if the file is missing or cannot be read. Otherwise the rules of the
            // byte[] overload apply.
            FileInfo fi = new FileInfo(filename);

            if (!fi.Exists)
                return null;

            byte[] fileBytes = null;

            try
            {
                fileBytes = File.ReadAllBytes(filename);
            }
            catch
            {
                return null;
            }

            return LoadSwathByte(fileBytes);
        }
        /// <summary>
        /// Returns null if the header or samples cannot be read. The trailer after the samples is
        /// optional.
        /// </summary>
        public static SwathByte LoadSwathByte(byte[] fileBytes)
        {
            // begin reading file
            MemoryStream stream = null;

            BinaryReader br = null;
            double baseFreq = 0;

            short range;
            short vos;
            byte[] data;
            try
            {
                stream = new MemoryStream(fileBytes);
                br = new BinaryReader(stream);
                short major = br.ReadInt16();
                short minor = br.ReadInt16();
                short revision = br.ReadInt16();
                range = br.ReadInt16();
                vos = br.ReadInt16();
                byte gain = br.ReadByte();
                byte power = br.ReadByte();
                double altimeterRange = br.ReadDouble();
                byte paletteMin = br.ReadByte();
                byte paletteMax = br.ReadByte();
                bool autosave = br.ReadBoolean();
                br.ReadByte();
                short pulseLength = br.ReadInt16();
                bool average = br.ReadBoolean();
                br.ReadByte();
                short extLen = br.ReadInt16();
                double time = br.ReadDouble();
                br.ReadBytes(extLen);
                data = br.ReadBytes(65536 - extLen);
            }
            catch (Exception)
            {
                // br is still null when fileBytes is null, because MemoryStream throws before the
                // reader is made.
                br?.Close();
                return null;
            }

            try
            {
                // A missing or short trailer is tolerated. baseFreq then stays 0, which makes span
                // and RangeCells 0.
                br.ReadByte();
                short _unitID = br.ReadInt16();
                short _UWURevision = br.ReadInt16();
                double _sonarFreq = br.ReadDouble();
                double _xTal = br.ReadDouble();
                baseFreq = br.ReadDouble();
                int iStart = br.ReadInt32();
            }
            catch
            {
                //ignore
            }
            br.Close();
            stream.Close();

            // Same formula as the RangeCells property. A negative span, for example from a
            // negative range or vos, rejects the data.
            int span = (int)(range * baseFreq * 2d / vos);

            if (span < 0)
                return null;

            int length = span / (span / 512 + 1);

            // Arc 2π/3 is 120 degrees, matching the fixed 120 sectors. Data holds the raw bytes as
            // read, and its length need not equal RangeCells * 120.
            var swath = new SwathByte
            {
                RangeCells = length,
                Range = range,
                Arc = 2 * Math.PI / 3,
                Sectors = 120,
                SwathOrder = SwathOrder.SectorRange,
                Data = data
            };
            // end begin reading file
            return swath;
        }
        /// <summary>
        /// Reads a byte array and converts it to a SwathUInt16 structure (unitWare format).
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SwathUInt16 LoadSwathUInt16(string filename)
        {
            FileInfo fi = new FileInfo(filename);

            if (!fi.Exists)
                return null;

            byte[] fileBytes = null;

            try
            {
                fileBytes = File.ReadAllBytes(filename);
            }
            catch
            {
                return null;
            }

            return LoadSwathUInt16(fileBytes);
        }
        /// <summary>
        /// Reads a byte array and converts it to a SwathUInt16 structure (unitWare format).
        /// </summary>
        /// <param name="fileBytes"></param>
        /// <returns></returns>
        public static SwathUInt16 LoadSwathUInt16(byte[] fileBytes)
        {
            // Reads exactly as LoadSwathByte does, but the output is resized to RangeCells * 120
            // and the samples are scaled.
            BinaryReader br = null;
            double baseFreq = 0;

            short range;
            short vos;
            byte[] data;

			// begin reading file
            try
            {
                br = new BinaryReader(new MemoryStream(fileBytes));
                short major = br.ReadInt16();
                short minor = br.ReadInt16();
                short revision = br.ReadInt16();
                range = br.ReadInt16();
                vos = br.ReadInt16();
                byte gain = br.ReadByte();
                byte power = br.ReadByte();
                double altimeterRange = br.ReadDouble();
                byte paletteMin = br.ReadByte();
                byte paletteMax = br.ReadByte();
                bool autosave = br.ReadBoolean();
                br.ReadByte();
                short pulseLength = br.ReadInt16();
                bool average = br.ReadBoolean();
                br.ReadByte();
                short extLen = br.ReadInt16();
                double time = br.ReadDouble();
                br.ReadBytes(extLen);
                data = br.ReadBytes(65536 - extLen);
            }
            catch
            {
                br?.Close();
                return null;
            }

            try
            {
                br.ReadByte();
                short _unitID = br.ReadInt16();
                short _UWURevision = br.ReadInt16();
                double _sonarFreq = br.ReadDouble();
                double _xTal = br.ReadDouble();
                baseFreq = br.ReadDouble();
                int iStart = br.ReadInt32();
            }
            catch
            {
                //ignore
            }
            // Closing the reader also closes its MemoryStream.
            br.Close();

            int span = (int)(range * baseFreq * 2d / vos);

            if (span < 0)
                return null;

            int length = span / (span / 512 + 1);

            var swath = new SwathUInt16(length, 120, Math.PI * 2 / 3, range);
            // end begin reading file         

            var swathData = new ushort[length * 120];

            for (int i = 0; i < swathData.Length && i < data.Length; i++)
            {
                // Scaling by 20 maps 0..255 to 0..5100, which fits in a ushort.
                swathData[i] = (ushort)(data[i] * 20);
            }

            swath.Data = swathData;
            swath.SwathOrder = SwathOrder.SectorRange;

            return swath;
        }

        /// <summary>
        /// Creates a copy of this E-Type object.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Copies the sample array rather than sharing it. data must be loaded, because Clone
            // dereferences it.
            return new ETypeData
            {
                data = (byte[])data.Clone(),
                minor = minor,
                major = major,
                revision = revision,
                range = range,
                vos = vos,
                gain = gain,
                power = power,
                altimeterRange = altimeterRange,
                paletteMin = paletteMin,
                paletteMax = paletteMax,
                autosave = autosave,
                pulseLength = pulseLength,
                average = average,
                time = time,
                unitID = unitID,
                UWURevision = UWURevision,
                sonarFreq = sonarFreq,
                xTal = xTal,
                baseFreq = baseFreq,
                iStart = iStart
            };
        }
    }
}
