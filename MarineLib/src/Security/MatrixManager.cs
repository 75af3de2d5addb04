using System;

namespace MarineLib.Security
{
    /// <summary>
    /// Wraps the native MATRIX API. Each instance starts the API in its constructor and releases it
    /// on Dispose or finalisation. Every dongle call takes a single-count semaphore, so only one
    /// thread is in the native layer at a time.
    /// </summary>
    public class MatrixManager : IDisposable
    {
        #region Constants
        const int userCode = 3917290;
        const short PortNumber = 85;
        #endregion

        #region Data Fields
        // The MATRIX API Layer has been started
        bool apiStarted;

        // The API version
        string apiVersion;

        // The USB Driver version
        string usbdriverVersion;

        // A list of connected dongles
        short[] connectedDongles;

        // Prevent multiple threads from accessing the API at once
        System.Threading.Semaphore threadLock = new System.Threading.Semaphore(1, 1);
        #endregion

        #region Properties
        public string APIVersion
        {
            get
            {
                return apiVersion;
            }
        }

        public short[] ConnectedDongles
        {
            get
            {
                // Null until FindUSBDongles has run.
                return connectedDongles;
            }
        }

        public string USBDriverVersion
        {
            get
            {
                return usbdriverVersion;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor - Initialises the API layer
        /// (USB/LPT layer is detected and started automatically,
        /// LPT ports don’t need to be listed explicitly) and collects associated information.
        /// </summary>
        public MatrixManager()
        {
            // A non-zero result leaves apiStarted false and both version strings null, and Dispose
            // then skips Release_MatrixAPI.
            if (SafeNativeMethods.Init_MatrixAPI() == 0) {
                apiStarted = true;

                int ver;
                ver = SafeNativeMethods.GetVersionAPI();
                // The major part is in the high 16 bits and the minor part in the low 16 bits, so
                // 0x00020005 becomes "2.5".
                apiVersion = ((ver >> 16) & 0xffff).ToString() + "." + (ver & 0xffff).ToString();

                ver = SafeNativeMethods.GetVersionDRV_USB();
                usbdriverVersion = ((ver >> 16) & 0xffff).ToString() + "." + (ver & 0xffff).ToString();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Count and initialize Dongles connected to this port
        /// </summary>
        public void FindUSBDongles()
        {
            threadLock.WaitOne();

            short count;
            count = SafeNativeMethods.Dongle_Count(PortNumber);

            short[] connDongles;
            // Dongle numbers are one-based: a count of 3 gives {1, 2, 3}, and a count of 0 gives
            // an empty array.
            connDongles = new short[count];

            for (short i = 0; i < count; i++) {
                connDongles[i] = (short)(i + 1);
            }

            // The field is swapped only after the array is filled, so readers never see a
            // half-built list.
            connectedDongles = connDongles;
            threadLock.Release();
        }

        /// <summary>
        /// Get the serial number of existing Keys on every
        /// connected USB port. If Dongle connection is open,
        /// access to attached Dongles is possible. Please take
        /// care that Dongle_Count() is called every time a hot
        /// plug-in/out occurs.
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <returns>32 bit serial number stored in the selected Dongle</returns>
        public int ReadSerialNumber(short dongleNumber)
        {
            threadLock.WaitOne();
            int serialNum = SafeNativeMethods.Dongle_ReadSerNr(userCode, dongleNumber, PortNumber);
            threadLock.Release();
            return serialNum;
        }

        /// <summary>
        /// Decrypt data
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="data">Data to decrypt</param>
        /// <returns>Decrypted data</returns>
        public long DecryptData(short dongleNumber, long data)
        {
            threadLock.WaitOne();

            uint[] buffer = new uint[2];
            // The high 32 bits go in buffer[0] and the low 32 in buffer[1], so 0x0000000100000002
            // gives {1, 2}.
            buffer[0] = (uint) (data >> 32);
            buffer[1] = (uint) data;

            // Passing buffer[0] by reference gives the native call the address of both adjacent
            // elements, which it transforms in place.
            SafeNativeMethods.Dongle_DecryptData(userCode, ref buffer[0], dongleNumber, PortNumber);
            threadLock.Release();

            // buffer[1] widens to long without sign extension, so the two halves rejoin exactly as
            // they were split.
            return buffer[1] + ((long) buffer[0] << 32);
        }

        /// <summary>
        /// Decrypt data
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="msb">Most significant bits</param>
        /// <param name="lsb">Least significant bits</param>
        /// <returns>Decrypted data</returns>
        public long DecryptData(short dongleNumber, uint msb, uint lsb)
        {
            threadLock.WaitOne();

            uint[] buffer = new uint[2];
            // Uses the same layout as the long overload: msb in buffer[0], lsb in buffer[1].
            buffer[0] = msb;
            buffer[1] = lsb;

            SafeNativeMethods.Dongle_DecryptData(userCode, ref buffer[0], dongleNumber, PortNumber);
            threadLock.Release();

            return buffer[1] + ((long) buffer[0] << 32);
        }

        /// <summary>
        /// Encrypt data
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="data">Data to encrypt</param>
        /// <returns>Encrypted data</returns>
        public long EncryptData(short dongleNumber, long data)
        {
            threadLock.WaitOne();

            uint[] buffer = new uint[2];
            buffer[0] = (uint) (data >> 32);
            buffer[1] = (uint) data;

            SafeNativeMethods.Dongle_EncryptData(userCode, ref buffer[0], dongleNumber, PortNumber);
            threadLock.Release();

            return buffer[1] + ((long) buffer[0] << 32);
        }

        /// <summary>
        /// Read data from Dongle memory
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="count">The number of 4 byte values to read</param>
        /// <returns>Array of data read</returns>
        public uint[] ReadData(short dongleNumber, short count)
        {
            threadLock.WaitOne();

            // count must be at least 1, since buffer[0] is taken by reference. It is also the
            // length passed to the native read.
            uint[] buffer = new uint[count];
            SafeNativeMethods.Dongle_ReadData(userCode, ref buffer[0], count, dongleNumber, PortNumber);

            threadLock.Release();

            return buffer;
        }

        /// <summary>
        /// Read data from Dongle memory
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="count">The number of 4 byte values to read</param>
        /// <returns>Array of data read</returns>
        public uint[] ReadData(short dongleNumber, short count, short dataOffset)
        {
            threadLock.WaitOne();

            uint[] buffer = new uint[count];
            // The native call receives dataOffset + 1, so an offset of 0 is passed as 1.
            SafeNativeMethods.Dongle_ReadDataEx(userCode, ref buffer[0], (short)(dataOffset + 1), count, dongleNumber, PortNumber);

            threadLock.Release();

            return buffer;
        }

        /// <summary>
        /// Write data to Dongle memory
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="data">Data to write</param>
        public void WriteData(short dongleNumber, uint[] data)
        {
            threadLock.WaitOne();
            // data must hold at least one element. Its length, cast to short, is the count
            // written.
            SafeNativeMethods.Dongle_WriteData(userCode, ref data[0], (short)data.Length, dongleNumber, PortNumber);
            threadLock.Release();
        }

        /// <summary>
        /// Write data to Dongle memory
        /// </summary>
        /// <param name="dongleNumber">Dongle to access</param>
        /// <param name="data">Data to write</param>
        /// <param name="dataOffset">Offset of data to write</param>
        public void WriteData(short dongleNumber, uint[] data, short dataOffset)
        {
            threadLock.WaitOne();
            // As with ReadData, the native offset is dataOffset + 1.
            SafeNativeMethods.Dongle_WriteDataEx(userCode, ref data[0], (short)(dataOffset + 1), (short)data.Length, dongleNumber, PortNumber);
            threadLock.Release();
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Release the Matrix API
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor. Call Dispose
        /// </summary>
        ~MatrixManager()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The semaphore is a managed object, so it is disposed only on an explicit Dispose and
            // never from the finalizer.
            if (disposing) {
                if (threadLock != null) {
                    threadLock.Dispose();
                    threadLock = null;
                }
            }

            // The native API is released on both paths. The flag keeps a second Dispose from
            // releasing it twice.
            if (apiStarted) {
                SafeNativeMethods.Release_MatrixAPI();
                apiStarted = false;
            }
        }
        #endregion
    }
}
