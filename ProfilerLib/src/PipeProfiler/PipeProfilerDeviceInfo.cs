/*
 * Holds the serial numbers, firmware versions and type of the two units of a pipe profiler, and
 * writes them as one marked, length-prefixed binary record.
 */
using ProfilerLib.Data;
using System;
using System.IO;

namespace ProfilerLib.PipeProfiler
{
    public class PipeProfilerDeviceInfo : IDeviceInfo
    {
        // UWU Info

        public ushort UWUSerialNumber { get; set; }
        /// <summary>
        /// The default Version() is 0.0, so Save can read Major and Minor without a null check.
        /// </summary>
        public Version UWUFirmwareVersion { get; set; } = new Version();
        public UWUType UWUType { get; set; }

        // DAQ Info

        public ushort DAQSerialNumber { get; set; }
        public Version DAQFirmwareVersion { get; set; } = new Version();

        #region Data Interface

        public void Save(BinaryWriter bw)
        {
            bw.Write(new byte[] { 0x49, 0x50 }); // Marker
            // The 25 counts the bytes written after this field: two ushort serials (4), five int
            // version parts (20) and the one-byte type (1). Changing the written fields means
            // changing this value.
            bw.Write((long)25); // Size

            // UWU

            bw.Write(UWUSerialNumber);
            bw.Write(UWUFirmwareVersion.Major);
            bw.Write(UWUFirmwareVersion.Minor);
            bw.Write((byte)UWUType);

            // DAQ

            bw.Write(DAQSerialNumber);
            bw.Write(DAQFirmwareVersion.Major);
            bw.Write(DAQFirmwareVersion.Minor);
            // Only the DAQ version also writes Revision. A default Version has Revision -1, and
            // that value is written as is.
            bw.Write(DAQFirmwareVersion.Revision);
        }

        #endregion // Data Interface
    }
}
