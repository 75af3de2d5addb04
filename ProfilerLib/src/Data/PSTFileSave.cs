/*
 * Writes data frames to a series of autosave files, each made of a header and up to
 * maxPingsPerFile frames. SaveData opens a file on first use through StartSaving, then appends
 * each frame's bytes and counts it. When the count reaches the limit, SaveData writes the count
 * into the header and opens a new file named from the incoming frame's timestamp. StopSaving
 * patches the count into the last file and clears the stream, so the next SaveData starts a fresh
 * file. Every file write happens under one shared lock.
 */
using System;
using System.IO;

namespace ProfilerLib.Data
{
    public class PSTFileSave
    {
        public string AutosavePath { get; set; } = "";
        public bool AutosaveEnabled { get; set; }
        public ushort SerialNumber { get; set; }

        public IDeviceInfo DeviceInfo { get; set; }

        protected Version version = new Version(1, 0, 0, 0);
        protected byte[] fileID = { 0x4D, 0x45, 0x20, 0x50, 0x53, 0x54 }; // "ME PST" in hex
        /// <summary>
        /// Frames per file: with 1000, counts 0 to 999 fill a file, and the next frame starts a new
        /// one.
        /// </summary>
        protected int maxPingsPerFile = 1000;
        private object _saveLock = new object();
        /// <summary>
        /// Frames written to the current file so far; also passed to each frame's Save as its
        /// index.
        /// </summary>
        protected int currentFilePingCount = 0;
        protected FileStream fileStream;
        private bool saving = false;

        /// <summary>
        /// Append data to the current file, or create a new file.
        /// To close the current file call StopSaving()
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SaveData(DataFrame data)
        {
            // With autosave off, nothing is written and the caller gets false.
            if (!AutosaveEnabled) return false;

            if (!saving)
            {
                if (!StartSaving(data.Timestamp)) return false;
            }

            if (fileStream == null) return false;

            lock (_saveLock)
            {
                if (currentFilePingCount >= maxPingsPerFile)
                {
                    using (BinaryWriter bw = new BinaryWriter(fileStream))
                    {
                        // Offset 17 is the ping count slot (6 ID bytes + 3 version bytes + 8 tick
                        // bytes). Disposing the writer also closes the file before StartSaving
                        // replaces it.
                        bw.Seek(17, SeekOrigin.Begin);
                        bw.Write(currentFilePingCount);
                    }

                    // The new file takes its name and start time from the frame that overflowed
                    // the old one, and that frame becomes its first entry.
                    if (!StartSaving(data.Timestamp)) return false;
                }

                // The frame is built in memory first, so it reaches the file in a single write.
                MemoryStream ms = new MemoryStream();

                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    data.Save(bw, currentFilePingCount);

                    ms.WriteTo(fileStream);
                }

                fileStream.Flush();
                currentFilePingCount++;
            }

            return true;
        }

        public void StopSaving()
        {
            lock (_saveLock)
            {
                if (fileStream != null)
                {
                    // Overwrites the -1 placeholder with the final count; disposing the writer
                    // closes the file.
                    using (BinaryWriter bw = new BinaryWriter(fileStream))
                    {
                        bw.Seek(17, SeekOrigin.Begin);
                        bw.Write(currentFilePingCount);
                    }

                    // A null stream plus saving = false makes the next SaveData open a new file.
                    fileStream = null;
                }

                saving = false;
            }
        }

        private bool StartSaving(DateTime timestamp)
        {
            // Monitor locks are re-entrant, so this also works when called from inside SaveData's
            // lock.
            lock (_saveLock)
            {
                currentFilePingCount = 0;

                string fileName = timestamp.ToString("d MMM yyyy H_m_s") + ".pst";

                FileInfo fileInfo;

                try
                {
                    // An invalid path or name throws ArgumentException here, and no file is
                    // opened.
                    fileInfo = new FileInfo(AutosavePath + "//" + fileName);
                }
                catch (ArgumentException)
                {
                    return false;
                }

                try
                {
                    fileStream = fileInfo.Create();
                }
                catch (UnauthorizedAccessException)
                {
                    fileStream = null;
                    return false;
                }
                catch (IOException)
                {
                    fileStream = null;
                    return false;
                }

                saving = true;

                //Write file header
                MemoryStream ms = new MemoryStream();

                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(fileID);
                    bw.Write((byte)version.Major); //1 byte
                    bw.Write((byte)version.Minor); //1 byte
                    bw.Write((byte)version.Revision); //1 byte
                    bw.Write(timestamp.Ticks); // long (8 bytes)
                    // Stays -1 until StopSaving or a rollover writes the real count at offset 17.
                    bw.Write(-1); //ping count, fill in later when file completed (4 bytes)
                    bw.Write(SerialNumber); // (2 bytes)

                    // Device info is optional; when null, the header ends after the serial number
                    // at 6+3+8+4+2 = 23 bytes.
                    DeviceInfo?.Save(bw);

                    // This must run inside the using block, before disposing the writer closes the
                    // memory stream.
                    ms.WriteTo(fileStream);
                }

                fileStream.Flush();
            }

            return true;
        }
    }
}
