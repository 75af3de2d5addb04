/*
 * Writes log lines to the console, to a file opened for appending, or to both, with or without a
 * time-of-day prefix. RecordToFile must succeed before any file output happens, and
 * StopRecordingToFile closes the writer and turns file output off again.
 */
using System;
using System.IO;

namespace ProfilerConsole
{
    class Logger
    {
        public bool OutputToConsole { get; set; }

        public bool OutputToFile
        {
            get { return outputToFile; }
        }

        /// <summary>
        /// Becomes true only after the writer has been created, so the write methods never reach sw
        /// unless RecordToFile succeeded.
        /// </summary>
        private bool outputToFile = false;
        private StreamWriter sw;

        public void RecordToFile(string filename)
        {
            FileInfo f = new FileInfo(filename);
            FileStream fs;
            // An existing file is opened and positioned at its end, so new lines are appended
            // after the old log.
            if (f.Exists)
            {
                fs = f.OpenWrite();
                fs.Seek(0, SeekOrigin.End);
            }
            else
            {
                fs = f.Create();
            }

            try
            {
                sw = new StreamWriter(fs);
            }
            catch (ArgumentException)
            {
                // If the writer cannot be created, file output stays off and only console output
                // continues.
                return;
            }

            outputToFile = true;
        }

        public void StopRecordingToFile()
        {
            if (sw != null) sw.Close();
            outputToFile = false;
        }

        public void WriteLine(string str)
        {
            DateTime currentTime = DateTime.Now;
            // A line written at 14:05:09.1234 becomes "14:05:09.1234 - text". H gives the hour
            // without a leading zero, and ffff gives ten-thousandths of a second.
            string newStr = currentTime.ToString("H:mm:ss.ffff") + " - " + str;

            if (OutputToConsole)
            {
                Console.WriteLine(newStr);
            }

            if (outputToFile)
            {
                sw.WriteLine(newStr);
                // Each line is flushed at once, so the file already holds every line written
                // before the process ends.
                sw.Flush();
            }
        }

        public void WriteLineNoTimestamp(string str)
        {
            if (OutputToConsole)
            {
                Console.WriteLine(str);
            }

            if (outputToFile)
            {
                sw.WriteLine(str);
                sw.Flush();
            }
        }
    }
}
