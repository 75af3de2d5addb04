using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MarineLib
{
    /// <summary>
    /// Native calls. The performance counter is read through Stopwatch, which gives the same
    /// counter and frequency where kernel32 is missing (Mono). The MATRIX dongle calls are
    /// imports of the dongle's native API library.
    /// </summary>
    internal static class SafeNativeMethods
    {
        const string MatrixLibrary = "matrix32.dll";

        #region Performance Counter
        public static bool QueryPerformanceCounter(out long performanceCount)
        {
            performanceCount = Stopwatch.GetTimestamp();
            return true;
        }

        public static bool QueryPerformanceFrequency(out long frequency)
        {
            frequency = Stopwatch.Frequency;
            return true;
        }
        #endregion

        #region MATRIX API
        [DllImport(MatrixLibrary)]
        public static extern short Init_MatrixAPI();

        [DllImport(MatrixLibrary)]
        public static extern short Release_MatrixAPI();

        [DllImport(MatrixLibrary)]
        public static extern int GetVersionAPI();

        [DllImport(MatrixLibrary)]
        public static extern int GetVersionDRV_USB();

        [DllImport(MatrixLibrary)]
        public static extern short Dongle_Count(short portNr);

        [DllImport(MatrixLibrary)]
        public static extern int Dongle_ReadSerNr(int userCode, short dongleNr, short portNr);

        // data is the first of two adjacent 32-bit values, transformed in place
        [DllImport(MatrixLibrary)]
        public static extern short Dongle_EncryptData(int userCode, ref uint data, short dongleNr, short portNr);

        [DllImport(MatrixLibrary)]
        public static extern short Dongle_DecryptData(int userCode, ref uint data, short dongleNr, short portNr);

        // data is the first of count 32-bit values
        [DllImport(MatrixLibrary)]
        public static extern short Dongle_ReadData(int userCode, ref uint data, short count, short dongleNr, short portNr);

        [DllImport(MatrixLibrary)]
        public static extern short Dongle_ReadDataEx(int userCode, ref uint data, short offset, short count, short dongleNr, short portNr);

        [DllImport(MatrixLibrary)]
        public static extern short Dongle_WriteData(int userCode, ref uint data, short count, short dongleNr, short portNr);

        [DllImport(MatrixLibrary)]
        public static extern short Dongle_WriteDataEx(int userCode, ref uint data, short offset, short count, short dongleNr, short portNr);
        #endregion
    }
}
