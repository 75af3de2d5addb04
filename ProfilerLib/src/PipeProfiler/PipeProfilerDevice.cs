/*
 * Drives a networked profiler head over UDP: it opens a socket to the device, identifies the
 * attached unit from a version reply, pushes scan settings as echoed single-datagram commands,
 * steps or homes the motor, and collects single pings or whole sweeps of sample bytes. Every
 * exchange goes through the shared socket, receive buffer and timer, so each public request takes
 * _commandLock before calling the private SendCommand, SendEchoCommand or SendSweepCommand
 * helpers. The cached unit type and firmware version set by GetVersion decide which settings
 * ApplySettings may send and how sensor packets are decoded, so GetVersion should run after
 * Connect and before configuring or reading. Sweep data is re-ordered on the PC side according to
 * the reported rotation direction, a ping-count compensation and the requested head alignment.
 */
using TalmeLor;
using MarineLib.Logger;
using ProfilerLib.Device;
using System;
using System.Net;
using System.Net.Sockets;

namespace ProfilerLib.PipeProfiler
{
    /// <summary>
    /// Holds the device state learned from replies (unit type, firmware versions, motor position,
    /// accepted settings) between calls; the network methods only work after Connect has created
    /// the socket.
    /// </summary>
    public class PipeProfilerDevice : BaseProfilerDevice
    {
        #region Events
        /// <summary>
        /// Raised from GetVersion when a unit was detected earlier but the latest version reply no
        /// longer names one.
        /// </summary>
        public event EventHandler UWUDisconnected;
        /// <summary>
        /// Raised from GetVersion the first time a unit type is detected; the arguments carry that
        /// type and the firmware version parsed from the same reply.
        /// </summary>
        public event EventHandler<UWUEventArgs> UWUConnected;
        /// <summary>
        /// Raised by GetSensorData after a successful read, once the command lock has been
        /// released.
        /// </summary>
        public event EventHandler<SensorDataEventArgs> SensorDataUpdated;

        protected virtual void OnUWUDisconnected()
        {
            UWUDisconnected?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnUWUConnected(UWUEventArgs args)
        {
            UWUConnected?.Invoke(this, args);
        }

        protected virtual void OnSensorDataUpdated(SensorDataEventArgs args)
        {
            SensorDataUpdated?.Invoke(this, args);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Locally tracked position, updated from step replies, homing, sweeps and sensor packets
        /// rather than read back on every access.
        /// </summary>
        public ushort MotorPosition => motorPosition;
        public ushort UWUSerialNumber => uwuSn;
        public Version UWUFirmwareVersion => uwuFirmwareVersion;
        public UWUType UWUType => uwuType;
        public Version DAQFirmwareVersion => daqFirmwareVersion;
        /// <summary>
        /// Mirror of the settings the device has echoed back; the setters below change a field only
        /// after a matching echo.
        /// </summary>
        public ScanningParameters Configuration => configuration;
        #endregion

        #region Fields
        /// <summary>
        /// Serialises whole request/reply exchanges, because every command shares the socket,
        /// receiveBuffer, timer and remoteEndPoint; C# lock is re-entrant, so a nested lock on the
        /// same thread does not block.
        /// </summary>
        private object _commandLock = new object();
        private ScanningParameters configuration;

        /// <summary>
        /// Null until Connect runs; command methods dereference it directly, so they need a
        /// successful Connect first.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Passed by reference to ReceiveFrom, which overwrites it with the sender of each received
        /// datagram, so later SendTo calls go to whoever last replied.
        /// </summary>
        private EndPoint remoteEndPoint;
        /// <summary>
        /// Shared reply buffer; SendCommand and ReceiveData hand this same array back to callers,
        /// so its contents are only valid until the next exchange.
        /// </summary>
        private byte[] receiveBuffer = new byte[2048];

        /// <summary>
        /// Counted locally between 0 and 400 by the step methods, set to 0 or 400 by sweeps and
        /// homing.
        /// </summary>
        private ushort motorPosition = 0;
        private ushort uwuSn = 0;
        /// <summary>
        /// Starts as Version() (0.0) and is reset to that when the unit disappears; ApplySettings
        /// and the setters compare it against 2.2 and 3.0.
        /// </summary>
        private Version uwuFirmwareVersion = new Version();
        private ushort daqSn = 0;
        private Version daqFirmwareVersion = new Version();
        /// <summary>
        /// None means no unit has been detected yet; GetVersion only parses unit firmware while
        /// this is None.
        /// </summary>
        private UWUType uwuType = UWUType.None;

        /// <summary>
        /// Shared stopwatch reset at the start of each receive loop; reuse is only safe because
        /// callers hold _commandLock.
        /// </summary>
        private MarineLib.Timer timer = new MarineLib.Timer();
        #endregion

        #region Constructors
        /// <summary>
        /// Builds default settings and stores the identifier only; no socket is created until
        /// Connect.
        /// </summary>
        public PipeProfilerDevice(NetworkID deviceID)
        {
            configuration = new ScanningParameters();
            DeviceID = deviceID;
        }
        #endregion

        #region Connection Methods
        /// <summary>
        /// Creates and binds the UDP socket but sends nothing, so a true result does not prove the
        /// device is present; any bind or setup exception closes the new socket and returns false.
        /// </summary>
        public bool Connect()
        {
            // The device side always listens on this fixed UDP port at the address from DeviceID.
            remoteEndPoint = new IPEndPoint(DeviceID.DeviceIPAddress, 12345);

            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
            catch (SocketException)
            {
                return false;
            }

            IPAddress hostPCAddress = DeviceID.HostPCIPAddress;
            try
            {
                // Binding to the host PC's chosen interface with port 0 lets the OS pick a free
                // local port, and ensures traffic goes out through that interface.
                socket.Bind(new IPEndPoint(hostPCAddress, 0));
                // 131072 bytes gives room for bursts of ping datagrams during a sweep before they
                // are read.
                socket.ReceiveBufferSize = 131072;

                Logger.Instance.WriteLine("Ethernet Profiler (" + DeviceID.DeviceIPAddress.ToString() +
                    ") discovered by local IP (" + hostPCAddress.ToString() + ")");
            }
            catch (SocketException)
            {
                // The socket was already created, so it is closed here to avoid leaving an unbound
                // handle behind after a failed setup.
                socket.Close();
                return false;
            }
            catch (ArgumentNullException)
            {
                socket.Close();
                return false;
            }
            catch (ObjectDisposedException)
            {
                socket.Close();
                return false;
            }
            catch (System.Security.SecurityException)
            {
                socket.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// After closing, later sends and receives throw ObjectDisposedException, which the
        /// communication methods catch and report as NotSpecified or false.
        /// </summary>
        public void Disconnect()
        {
            socket?.Close();
        }
        #endregion

        #region Settings
        /// <summary>
        /// Sends only the settings that differ from the cached configuration, or all of them when
        /// forceReconfigure is true, and keeps going after a failure so one rejected value does not
        /// block the rest. Each successful setter updates configuration itself, so a partial
        /// failure leaves a mix of new and old values. An out-of-range Oversamples makes
        /// SetOversamples throw, and that exception leaves this method.
        /// </summary>
        public bool ApplySettings(ScanningParameters newConfig, bool forceReconfigure)
        {
            bool settingsApplied = true;

            // Profiler 1512 is the only device with v2.2 that supports 0.6 degree step size
            if (uwuType == UWUType.Profiler1512 && uwuFirmwareVersion >= new Version(2, 2))
            {
                // Step size is only sent inside this branch; for other units or older firmware the
                // cached StepSize is left as it is.
                if ((configuration.StepSize != newConfig.StepSize) || forceReconfigure)
                    if (!SetStepSize(newConfig.StepSize))
                    {
                        Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetStepSize " + newConfig.StepSize.ToString());
                        settingsApplied = false;
                    }
            }

            // Samples is sent before the other values, and it is what Transmit and PerformSweep
            // later use to size their reads.
            if ((configuration.Samples != newConfig.Samples) || forceReconfigure)
                if (!SetSamples(newConfig.Samples))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetSamples " + newConfig.Samples.ToString());
                    settingsApplied = false;
                }

            if ((configuration.SampleRate != newConfig.SampleRate) || forceReconfigure)
                if (!SetSampleRate(newConfig.SampleRate))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetSampleRate " + newConfig.SampleRate.ToString());
                    settingsApplied = false;
                }

            if ((configuration.Oversamples != newConfig.Oversamples) || forceReconfigure)
                if (!SetOversamples(newConfig.Oversamples))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetOversamples " + newConfig.Oversamples.ToString());
                    settingsApplied = false;
                }

            if ((configuration.RepeatRate != newConfig.RepeatRate) || forceReconfigure)
                if (!SetRepeatRate(newConfig.RepeatRate))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetRepeatRate " + newConfig.RepeatRate.ToString());
                    settingsApplied = false;
                }

            if ((configuration.PulseWidth != newConfig.PulseWidth) || forceReconfigure)
                if (!SetPulseWidth(newConfig.PulseWidth))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetPulseWidth " + newConfig.PulseWidth.ToString());
                    settingsApplied = false;
                }

            // SetTxPower refuses 2512 units and 1512 firmware below 3.0, forcing the cached value
            // to 4 and returning false, so this setting then counts as a failure whenever it is
            // sent.
            if ((configuration.TxPower != newConfig.TxPower) || forceReconfigure)
                if (!SetTxPower(newConfig.TxPower))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetTxPower " + newConfig.TxPower.ToString());
                    settingsApplied = false;
                }

            if ((configuration.ArcSize != newConfig.ArcSize) || forceReconfigure)
                if (!SetArcSize(newConfig.ArcSize))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetArcSize " + newConfig.ArcSize.ToString());
                    settingsApplied = false;
                }

            if ((configuration.CentreAngle != newConfig.CentreAngle) || forceReconfigure)
                if (!SetCentreAngle(newConfig.CentreAngle))
                {
                    Logger.Instance.WriteLine("Command Failed :  ApplySettings - SetCentreAngle " + newConfig.CentreAngle.ToString());
                    settingsApplied = false;
                }

            // Range and VOS are stored locally only, with no command sent, and forceReconfigure
            // does not affect them; PerformSweep uses Range for blanking.
            if (configuration.Range != newConfig.Range || configuration.VOS != newConfig.VOS)
                configuration.SetRangeAndVOS(newConfig.Range, newConfig.VOS);

            return settingsApplied;
        }
        #endregion

        #region Data Request Methods
        /// <summary>
        /// Expects a 13-byte reply whose first byte echoes the command's first byte; bytes 1 to 11
        /// are read as an ASCII integer and the last byte is skipped.
        /// </summary>
        public CommResult GetCableCount(out int ticks)
        {
            ticks = 0;
            CommResult result = CommResult.NotSpecified;
            byte[] bytes;
            const int num_expected_bytes = 13;
            const int timeout = 200;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x40, 0x30 }, out bytes, num_expected_bytes, timeout) == CommResult.None)
                {
                    // Any other leading byte leaves the result at NotSpecified even though 13
                    // bytes arrived.
                    if (bytes[0] == 0x40)
                    {
                        string str = System.Text.Encoding.ASCII.GetString(bytes, 1, num_expected_bytes - 2);
                        try
                        {
                            // If the text does not parse, ticks stays 0 yet the result below still
                            // reports success.
                            ticks = Convert.ToInt32(str);
                        }
                        catch (FormatException)
                        {
                            // Do nothing
                        }
                        result = CommResult.None;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a fixed 47-byte packet; decoding depends on uwuType and uwuFirmwareVersion, so
        /// until GetVersion has detected a unit the packet is decoded with UWUType.None.
        /// </summary>
        public CommResult GetSensorData(out SensorData sensorData)
        {
            sensorData = new SensorData();
            CommResult result = CommResult.NotSpecified;
            byte[] bytes;
            const int num_expected_bytes = 47;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x44 }, out bytes, num_expected_bytes, 300) == CommResult.None)
                {
                    // The packet is read straight from the shared receiveBuffer, so it must be
                    // decoded before the lock is released and another command reuses the buffer.
                    sensorData.ExtractFromDataPacket(bytes, uwuType, uwuFirmwareVersion);
                    motorPosition = sensorData.MotorPosition;
                    result = CommResult.None;
                }
            }

            // The event fires outside the lock so handlers can issue further commands without
            // holding up other threads longer than needed.
            if (result == CommResult.None)
                OnSensorDataUpdated(new SensorDataEventArgs(sensorData));

            return result;
        }

        /// <summary>
        /// Sends the version query and parses the variable-length reply, split on carriage returns:
        /// element 0 carries the DAQ firmware, element 1 the DAQ serial number and, when exactly
        /// four elements arrive, element 2 names the unit and its firmware. Changes in the detected
        /// unit raise UWUConnected or UWUDisconnected. The return value only reflects whether the
        /// reply contains "PipeProf ETH", independent of whether any parsing succeeded.
        /// </summary>
        public bool GetVersion(out string version)
        {
            version = "";
            byte[] bytes;
            bool isCompatibleUwu = false;
            const int timeout = 500;

            lock (_commandLock)
            {
                int receivedLength;
                // Uses the single-receive overload because the reply length is not fixed; whatever
                // one datagram holds is taken as the whole answer.
                if (SendCommand(new byte[] { 0x0D }, out bytes, out receivedLength, timeout) == CommResult.None)
                {
                    UWUType detecteduwuType = UWUType.None;
                    version = System.Text.Encoding.ASCII.GetString(bytes, 0, receivedLength);

                    // First check that the returned string contains PipeProf
                    // to filter out other ethernet devices
                    if (version.Contains("PipeProf ETH")) // V2.3 has two spaces after Eth
                        isCompatibleUwu = true;

                    // Get the DAQ info from the received version information
                    string[] returnedStrings = version.Split(new char[] { '\r' });
                    // At least three elements are needed before the DAQ firmware and serial number
                    // are read.
                    if (returnedStrings.Length > 2)
                    {
                        // Firmware version
                        int versionLoc = returnedStrings[0].IndexOf('v');
                        // An index of 0 is rejected as well as -1, so a 'v' must follow some
                        // prefix text.
                        if (versionLoc > 0)
                        {
                            // There are no spaces after the version string therefore
                            // get the remainder of the string and split at points, i.e.
                            // 01.20.03 x64 Ok\0
                            string[] str = returnedStrings[0].Substring(versionLoc + 1,
                                returnedStrings[0].Length - (versionLoc + 1)).Split(new char[] { '.' });

                            if (str.Length == 3)
                            {
                                int major = 0;
                                int minor = 0;
                                int revision = 0;

                                // Parse the floating point version information
                                try
                                {
                                    // Example: segments "1", "20" and "035" give major 1, minor 20
                                    // and, from the first two revision characters "03", revision
                                    // 3; a revision segment of any other length leaves revision at
                                    // 0.
                                    major = Convert.ToUInt16(str[0]);
                                    minor = Convert.ToUInt16(str[1]);

                                    // Only three chars expected in the revision
                                    if (str[2].Length == 3)
                                        revision = Convert.ToInt16(str[2].Substring(0, 2));
                                }
                                catch (FormatException)
                                {
                                    Logger.Instance.WriteLine("DAQ firmware format exception");
                                }
                                // The version is stored even when parsing failed, using whatever
                                // parts were parsed before the exception, with build fixed at 0.
                                daqFirmwareVersion = new Version(major, minor, 0, revision);
                            }
                        }

                        // Serial number
                        try
                        {
                            // The serial number is the whole second element, so any extra
                            // characters make it fail and leave the previous value.
                            daqSn = Convert.ToUInt16(returnedStrings[1]);
                        }
                        catch (FormatException)
                        {
                            Logger.Instance.WriteLine("DAQ S/N Format Exception");
                        }
                    }

                    // Now get the UWU firmware and version information
                    if (returnedStrings.Length == 4)
                    {
                        // The unit type is chosen by substring, checking "1512" before "2512";
                        // neither substring leaves the detection at None, which is treated as no
                        // unit attached.
                        if (returnedStrings[2].Contains("1512"))
                            detecteduwuType = UWUType.Profiler1512;
                        else if (returnedStrings[2].Contains("2512"))
                            detecteduwuType = UWUType.Profiler2512;

                        // Unit firmware is parsed only on the transition from no unit to a
                        // detected one, so an already known unit keeps its stored version.
                        if (detecteduwuType != UWUType.None && uwuType == UWUType.None)
                        {
                            // Get the UWU firmware version information
                            int fwVersionLoc = returnedStrings[2].IndexOf('v');
                            if (fwVersionLoc > 0)
                            {
                                // String format is different to that of the DAQ.
                                // Now has the form v#.# x64 Ok\0 which require searching for spaces
                                for (int i = fwVersionLoc + 2; i < returnedStrings[2].Length; i++)
                                {
                                    // The scan starts two characters after the 'v' and stops at
                                    // the first space; with no space the version is not updated.
                                    if (returnedStrings[2][i] == ' ')
                                    {
                                        // Example: for "... v2.3 x64 Ok" the substring runs from
                                        // just after the 'v' through the first space, giving "2.3
                                        // ", which splits into "2" and "3 " and yields Version(2,
                                        // 3).
                                        string[] str = returnedStrings[2].Substring(fwVersionLoc + 1, i - fwVersionLoc).Split(new char[] { '.' });

                                        // Only two digits in the versioning
                                        if (str.Length != 2)
                                            break;

                                        // Parse the floating point version information
                                        try
                                        {
                                            int majorV = Convert.ToInt32(str[0]);
                                            int minorV = Convert.ToInt32(str[1]);
                                            uwuFirmwareVersion = new Version(majorV, minorV);
                                        }
                                        catch (FormatException)
                                        {
                                            break;
                                        }
                                        catch (ArgumentOutOfRangeException)
                                        {
                                            break;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Process any change to the connection to report
                    // to clients of the device object
                    if (uwuType != UWUType.None && detecteduwuType == UWUType.None)
                    {
                        // Unit lost: the type goes back to None and firmware to 0.0 before the
                        // event, so handlers already see the reset state; a switch straight from
                        // one detected type to another raises nothing and keeps the stored type.
                        uwuType = detecteduwuType;
                        uwuFirmwareVersion = new Version();
                        OnUWUDisconnected();
                    }
                    else if (detecteduwuType != UWUType.None && uwuType == UWUType.None)
                    {
                        // Unit found: uwuFirmwareVersion was parsed just above in this same call,
                        // so the event carries it.
                        uwuType = detecteduwuType;
                        OnUWUConnected(new UWUEventArgs(uwuType, uwuFirmwareVersion));
                    }
                }
            }

            return isCompatibleUwu;
        }
        #endregion

        #region Command Methods
        /// <summary>
        /// Homing gets a 5 s reply window, much longer than other commands; only a reply whose
        /// first byte echoes the command resets the tracked position to 0.
        /// </summary>
        public CommResult LocateToZeroPosition()
        {
            CommResult result = CommResult.NotSpecified;
            byte[] bytes;
            const int num_expected_bytes = 2;
            const int timeout = 5000;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x55 }, out bytes, num_expected_bytes, timeout) == CommResult.None)
                {
                    if (bytes.Length != 0 && bytes[0] == 0x55)
                    {
                        result = CommResult.None;
                        motorPosition = 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Success needs the first reply byte to echo the command; the second byte 0x21 reports the
        /// mechanical end, and the tracked position is decremented but never below 0.
        /// </summary>
        public bool StepAntiClockwise(out bool endReached)
        {
            bool result = false;
            endReached = false;
            byte[] bytes;
            const int num_expected_bytes = 2;
            const int timeout = 200;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x43 }, out bytes, num_expected_bytes, timeout) == CommResult.None)
                {
                    if (bytes[0] == 0x43)
                    {
                        // If end is reached bytes[1] = 0x21 (!)
                        if (bytes[1] == 0x21)
                            endReached = true;

                        result = true;
                        if (motorPosition > 0)
                            motorPosition--;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Mirror of StepAntiClockwise with the other command byte; the tracked position increments
        /// but is capped at 400.
        /// </summary>
        public bool StepClockwise(out bool endReached)
        {
            bool result = false;
            endReached = false;
            byte[] bytes;
            const int num_expected_bytes = 2;
            const int timeout = 200;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x42 }, out bytes, num_expected_bytes, timeout) == CommResult.None)
                {
                    if (bytes[0] == 0x42)
                    {
                        // If end is reached bytes[1] = 0x21 (!)
                        if (bytes[1] == 0x21)
                            endReached = true;

                        result = true;
                        if (motorPosition < 400)
                            motorPosition++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Two-phase exchange: a one-byte echo confirms the command, then ReceiveData waits for
        /// exactly Samples further bytes without sending anything.
        /// </summary>
        public bool Transmit(out byte[] data)
        {
            bool result = false;
            byte[] bytes;
            const int num_expected_bytes1 = 1;
            const int timeout1 = 1000;

            data = null;

            lock (_commandLock)
            {
                if (SendCommand(new byte[] { 0x41 }, out bytes, num_expected_bytes1, timeout1) == CommResult.None)
                {
                    if (bytes[0] == 0x41)
                    {
                        // The size comes from the cached configuration, so it relies on Samples
                        // having been accepted by the device through ApplySettings.
                        int num_expected_bytes2 = configuration.Samples;
                        int timeout2 = 1000;

                        if (ReceiveData(out bytes, num_expected_bytes2, timeout2) == CommResult.None)
                        {
                            data = new byte[configuration.Samples];
                            // Copied out because ReceiveData returns the shared receiveBuffer,
                            // which the next command overwrites.
                            Buffer.BlockCopy(bytes, 0, data, 0, configuration.Samples);

                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Requests a full sweep and returns Samples bytes per ping, with all pings in one array.
        /// Anticlockwise data with non-zero compensation is rotated by that many pings, early
        /// samples are blanked per ping, and ping order is reversed when direction and
        /// headAlignment disagree. The motor position is set to whichever end the sweep finished
        /// at.
        /// </summary>
        public bool PerformSweep(out byte[] data, out bool clockwise, short compensation, double blankingRange, HeadAlignment headAlignment)
        {
            bool result = false;
            data = null;
            clockwise = false;

            // The ping count and therefore the expected data size come from the cached arc, centre
            // angle and step size, so these must match what the device really uses.
            int numPings = ProfilerDeviceHelper.GetNumberOfPings(configuration.ArcSize, configuration.CentreAngle, configuration.StepSize);
            int totalSize = configuration.Samples * numPings;
            double repeatPeriod = ProfilerDeviceHelper.GetRepeatRate(configuration.RepeatRate);
            // The sweep timeout in milliseconds is one repeat period per ping plus 1 s of margin,
            // so repeatPeriod is treated as seconds; e.g. 0.05 s times 200 pings gives 10000 +
            // 1000 = 11000 ms.
            double timeout = repeatPeriod * numPings * 1000 + 1000;

            int minPosition = ProfilerDeviceHelper.GetCentreAngleGradians(configuration.CentreAngle) - ProfilerDeviceHelper.GetHalfArcSizeGradians(configuration.ArcSize);
            int maxPosition = ProfilerDeviceHelper.GetCentreAngleGradians(configuration.CentreAngle) + ProfilerDeviceHelper.GetHalfArcSizeGradians(configuration.ArcSize) - 1;
            // When the head is not already at either end of the arc, 1.5 s more is allowed for it
            // to move to a start position first.
            if (motorPosition != minPosition && motorPosition != maxPosition)
            {
                // Give the little guy chance to reset his position
                timeout += 1500;
            }

            byte rotationDirection;
            byte[] bytes;
            CommResult commResult;

            lock (_commandLock)
            {
                // Only the network exchange holds the lock; the re-packing below works on arrays
                // this method owns.
                commResult = SendSweepCommand(out bytes, out rotationDirection, numPings, configuration.Samples, (int)timeout);
            }

            if (commResult == CommResult.None && bytes != null)
            {
                // 0x2B is also the default set by SendSweepCommand, so the direction reads as
                // clockwise unless the trailer reported 0x2D.
                if (rotationDirection == 0x2B)
                    clockwise = true;

                // Clockwise data, or compensation 0, is returned as received and the head is taken
                // to be at position 400.
                if (clockwise || compensation == 0)
                {
                    data = bytes;
                    motorPosition = 400;
                }
                else
                {
                    // Repacking the data from the little guy to (anti-clockwise) PC format

                    // head start
                    data = new byte[totalSize];

                    if (compensation > 0)
                    {
                        // Example with Samples 4, 5 pings (20 bytes) and compensation 2: headStart
                        // is 8, bytes 8 to 19 move to the front, and on a 360 degree arc bytes 0
                        // to 7 wrap round to positions 12 to 19; on other arcs those last 8 bytes
                        // stay zero.
                        int headStart = compensation * configuration.Samples;

                        if (configuration.ArcSize == ArcSize.arc360Degree)
                            Buffer.BlockCopy(bytes, 0, data, totalSize - headStart, headStart);

                        Buffer.BlockCopy(bytes, headStart, data, 0, totalSize - headStart);
                    }
                    else
                    {
                        // Negative compensation shifts the other way: with -2 and the same sizes,
                        // headEnd is 8, bytes 0 to 11 move to positions 8 to 19, and on a 360
                        // degree arc bytes 12 to 19 wrap to the front.
                        int headEnd = -compensation * configuration.Samples;

                        if (configuration.ArcSize == ArcSize.arc360Degree)
                            Buffer.BlockCopy(bytes, totalSize - headEnd, data, 0, headEnd);

                        Buffer.BlockCopy(bytes, 0, data, headEnd, totalSize - headEnd);
                    }

                    // After an anticlockwise sweep the head is taken to be at position 0.
                    motorPosition = 0;
                }

                // Blank out early range
                if (blankingRange > 0)
                {
                    // Samples per range unit times the blanking distance, rounded up; e.g. 500
                    // samples over range 10 with blanking 0.5 gives 25 samples zeroed at the start
                    // of each ping.
                    int blankingSamples = (int)Math.Ceiling((configuration.Samples / configuration.Range) * blankingRange);

                    // Capped so a blanking distance beyond the range clears each ping completely
                    // but never spills into the next ping.
                    if (blankingSamples > configuration.Samples)
                        blankingSamples = configuration.Samples;

                    for (int k = 0; k < numPings; k++)
                    {
                        Array.Clear(data, configuration.Samples * k, blankingSamples);
                    }
                }

                // Now optionally reverse the data if requested by client
                bool alignmentForward = true;
                if (headAlignment == HeadAlignment.Backward)
                    alignmentForward = false;

                // Reversal happens when the sweep direction and alignment disagree (anticlockwise
                // with forward, or clockwise with backward); it reverses the order of pings, not
                // the samples within a ping.
                if (((!clockwise) && alignmentForward) || (clockwise && (!alignmentForward)))
                {
                    byte[] reversedData = new byte[data.Length];
                    for (int k = 0; k < numPings; k++)
                    {
                        // With 3 pings, ping 0 goes to slot 2, ping 1 stays in slot 1 and ping 2
                        // goes to slot 0.
                        Buffer.BlockCopy(data, configuration.Samples * k, reversedData, configuration.Samples * (numPings - 1 - k), configuration.Samples);
                    }
                    data = reversedData;
                }

                result = true;
            }

            return result;
        }
        #endregion

        #region Setting Methods
        /// <summary>
        /// The enum value itself is the one-byte command, so the device's echo of that byte is what
        /// confirms the change.
        /// </summary>
        private bool SetArcSize(ArcSize angle)
        {
            bool result = SendEchoCommand(new byte[] { (byte)angle }, 200);
            if (result)
                configuration.ArcSize = angle;

            return result;
        }

        private bool SetCentreAngle(CentreAngle centreAngle)
        {
            bool result = SendEchoCommand(new byte[] { (byte)centreAngle }, 200);
            if (result)
                configuration.CentreAngle = centreAngle;

            return result;
        }

        private bool SetPulseWidth(PulseWidth pulseWidth)
        {
            bool result = SendEchoCommand(new byte[] { (byte)pulseWidth }, 200);
            if (result)
                configuration.PulseWidth = pulseWidth;

            return result;
        }

        /// <summary>
        /// Rounds the rate down to a multiple of 20 before sending and caches the rounded value;
        /// e.g. 1234 becomes 61 times 20, so 1220.
        /// </summary>
        private bool SetSampleRate(ushort sampleRate)
        {
            sampleRate /= 20;
            sampleRate *= 20;

            byte[] sr = BitConverter.GetBytes(sampleRate);
            // BitConverter follows host byte order, so on a little-endian host this sends the high
            // byte first; 1220 (0x04C4) goes out as 0x56, 0x04, 0xC4.
            bool result = SendEchoCommand(new byte[] { 0x56, sr[1], sr[0] }, 200);
            if (result)
                configuration.SampleRate = sampleRate;

            return result;
        }

        private bool SetSamples(ushort samples)
        {
            byte[] n = BitConverter.GetBytes(samples);
            // Same two-byte layout as SetSampleRate, without rounding.
            bool result = SendEchoCommand(new byte[] { 0x59, n[1], n[0] }, 200);
            if (result)
                configuration.Samples = samples;

            return result;
        }

        private bool SetOversamples(byte oversamples)
        {
            // Values outside 1 to 8 throw before anything is sent, so the cached value stays
            // unchanged.
            if (oversamples < 1 || oversamples > 8)
                throw new ArgumentOutOfRangeException("oversamples should be in the range 1 to 8");

            bool result = SendEchoCommand(new byte[] { 0x58, oversamples }, 200);
            if (result)
                configuration.Oversamples = oversamples;

            return result;
        }

        private bool SetRepeatRate(RepeatRate repeatRate)
        {
            bool result = SendEchoCommand(new byte[] { (byte)repeatRate }, 200);
            if (result)
                configuration.RepeatRate = repeatRate;

            return result;
        }

        /// <summary>
        /// 2512 units and 1512 firmware below 2.2 refuse the change without sending anything: the
        /// cached step size is forced to step09Degree and false is returned.
        /// </summary>
        private bool SetStepSize(StepSize stepSize)
        {
            if (uwuType == UWUType.Profiler2512)
            {
                configuration.StepSize = StepSize.step09Degree;
                return false;
            }

            if (uwuType == UWUType.Profiler1512 && uwuFirmwareVersion < new Version(2, 2))
            {
                configuration.StepSize = StepSize.step09Degree;
                return false;
            }

            bool result = SendEchoCommand(new byte[] { (byte)stepSize }, 200);
            if (result)
                configuration.StepSize = stepSize;

            return result;
        }

        /// <summary>
        /// TxPower follows the same pattern with a 3.0 firmware limit; refused units get a cached
        /// value of 4.
        /// </summary>
        private bool SetTxPower(byte txPower)
        {
            if (uwuType == UWUType.Profiler2512)
            {
                configuration.TxPower = 4;
                return false;
            }

            if (uwuType == UWUType.Profiler1512 && uwuFirmwareVersion < new Version(3, 0))
            {
                configuration.TxPower = 4;
                return false;
            }

            bool result = SendEchoCommand(new byte[] { 0x5D, txPower }, 200);
            if (result)
                configuration.TxPower = txPower;

            return result;
        }

        /// <summary>
        /// Every setting command expects a two-byte reply whose first byte repeats the command's
        /// first byte; the second byte is not checked.
        /// </summary>
        private bool SendEchoCommand(byte[] command, int timeout)
        {
            byte[] bytes;
            bool outcome = false;
            const int num_expected_bytes = 2;
            lock (_commandLock)
            {
                if (SendCommand(command, out bytes, num_expected_bytes, timeout) == CommResult.None)
                {
                    if (bytes[0] == command[0])
                        outcome = true;
                }
            }
            return outcome;
        }
        #endregion

        #region Communications Methods
        /// <summary>
        /// Reads and discards any datagrams already queued so a late reply to an earlier command is
        /// not taken as the answer to the next one; it stops quietly if the socket is closed or
        /// fails.
        /// </summary>
        private void ClearReceiveBuffer()
        {
            int receiveCount = 0;

            try
            {
                receiveCount = socket.Available;
            }
            catch (SocketException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Available is re-read after each receive, so datagrams arriving during the drain are
            // also removed.
            while (receiveCount > 0)
            {
                try
                {
                    int dataGot = socket.Receive(receiveBuffer);
                    Logger.Instance.WriteLine("Cleared " + dataGot + " bytes from the socket receive buffer");
                    receiveCount = socket.Available;
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Waits for expectedBytes more bytes without sending anything, concatenating datagrams
        /// into the shared receiveBuffer; the caller must already hold _commandLock because the
        /// buffer and timer are shared.
        /// </summary>
        protected CommResult ReceiveData(out byte[] receivedBytes, int expectedBytes, int timeout)
        {
            CommResult result = CommResult.NotSpecified;
            // The returned array is the shared buffer itself, valid only until the next exchange.
            receivedBytes = receiveBuffer;

            timer.Reset();
            double timeElapsed = 0;
            double timeoutSeconds = (double)timeout / 1000.0;
            int receiveCount;
            int i;

            try
            {
                // The per-receive socket timeout equals the overall timeout, so one blocking
                // receive can use up the whole window.
                socket.ReceiveTimeout = timeout;
            }
            catch (SocketException e)
            {
                Logger.Instance.WriteLine("EthernetProfilerDevice SendCommand ReceiveTimeout " + e.Message);
                return result;
            }
            catch (ArgumentNullException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }

            receiveCount = 0;
            i = 0;
            // Each ReceiveFrom writes at offset i, so successive datagrams are placed back to back
            // until enough bytes have arrived or time runs out.
            while (i < expectedBytes && timeoutSeconds > timeElapsed)
            {
                int receivedLength = 0;

                try
                {
                    // A receive timeout raises SocketException, which is swallowed; the loop then
                    // rechecks elapsed time and exits.
                    receivedLength = socket.ReceiveFrom(receiveBuffer, i, receiveBuffer.Length - i, SocketFlags.None, ref remoteEndPoint);
                    receiveCount++;
                }
                catch (SocketException)
                {
                    // Keep trying
                }
                catch (ArgumentNullException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    // Carry on trying
                }
                catch (ObjectDisposedException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    return result;
                }
                catch (System.Security.SecurityException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    return result;
                }

                if (receivedLength > 0)
                {
                    // Surplus bytes from the last datagram remain in the buffer but are not
                    // counted, so i never exceeds expectedBytes.
                    if (receivedLength + i > expectedBytes)
                        receivedLength = expectedBytes - i;

                    i += receivedLength;
                }

                timeElapsed = timer.GetElapsedSeconds();
            }

            // Exactly expectedBytes means success; otherwise TimeoutRead is reported only if the
            // clock has passed the limit.
            if (i == expectedBytes)
            {
                result = CommResult.None;
            }
            else if (timeElapsed > timeoutSeconds)
            {
                result = CommResult.TimeoutRead;
            }

            return result;
        }

        /// <summary>
        /// Runs the sweep exchange: send the sweep command, wait for a one-byte echo, read each
        /// ping straight into the result array, then wait for a two-byte trailer whose first byte
        /// gives the rotation direction. The caller must hold _commandLock.
        /// </summary>
        protected CommResult SendSweepCommand(out byte[] receivedBytes, out byte rotationDirection, int pings, int samples, int timeout)
        {
            CommResult result = CommResult.NotSpecified;
            // Defaults to 0x2B, which PerformSweep treats as clockwise, until a trailer sets it.
            rotationDirection = 0x2B;
            // Example: 200 pings of 500 samples allocate 100000 bytes, and each ping is written at
            // offset pingsReceived times samples.
            receivedBytes = new byte[pings * samples];

            byte[] commandBytes = new byte[] { 0x57 };

            // Stale datagrams are flushed so an earlier reply cannot be taken for the sweep
            // acknowledgement.
            ClearReceiveBuffer();

            try
            {
                socket.SendTo(commandBytes, remoteEndPoint);
            }
            catch (SocketException)
            {
                return result;
            }
            catch (ArgumentNullException)
            {
                return result;
            }
            catch (ObjectDisposedException)
            {
                return result;
            }

            bool commandAcknowledged = false;
            timer.Reset();
            double timeElapsed = 0;
            double timeoutSeconds = (double)timeout / 1000.0;
            // Each receive blocks at most 500 ms, so the loop regularly rechecks the overall sweep
            // timeout.
            socket.ReceiveTimeout = 500;
            int pingsReceived = 0;

            while (timeoutSeconds > timeElapsed)
            {
                int receivedLength = 0;

                // The acknowledgement and the trailer are read into receiveBuffer; only ping data
                // goes directly into the result array.
                if (commandAcknowledged == false || pingsReceived == pings)
                {
                    try
                    {
                        receivedLength = socket.ReceiveFrom(receiveBuffer, ref remoteEndPoint);
                    }
                    catch (SocketException)
                    {
                        // Keep trying
                    }
                    catch (ArgumentNullException)
                    {
                        // Carry on trying
                    }
                    catch (ObjectDisposedException)
                    {
                        return result;
                    }
                    catch (System.Security.SecurityException)
                    {
                        // Carry on trying
                    }
                }
                else
                {
                    // Receive directly into the receive array instead of copying to it
                    try
                    {
                        // Each ping is read directly into its slot, and the count limits one
                        // receive to at most one ping's worth of bytes.
                        receivedLength = socket.ReceiveFrom(receivedBytes, pingsReceived * samples, samples, SocketFlags.None, ref remoteEndPoint);
                    }
                    catch (SocketException)
                    {
                        // Keep trying
                    }
                    catch (ArgumentNullException)
                    {
                        // Carry on trying
                    }
                    catch (ObjectDisposedException)
                    {
                        // The socket has been closed, so return
                        return result;
                    }
                    catch (System.Security.SecurityException)
                    {
                    }

                    // Only a full-length datagram counts as a ping; a shorter one is left in place
                    // and overwritten by the next receive at the same offset.
                    if (receivedLength == samples)
                        pingsReceived++;
                }

                if (receivedLength > 0)
                {
                    if (commandAcknowledged == false)
                    {
                        // Until acknowledged, any datagram that is not exactly the single echo
                        // byte is ignored.
                        if (receivedLength == 1 && receiveBuffer[0] == 0x57)
                            commandAcknowledged = true;
                    }
                    else if (pingsReceived == pings)
                    {
                        // After all pings arrive, the loop waits for a two-byte datagram starting
                        // with 0x2B or 0x2D; anything else is skipped.
                        if (receivedLength == 2)
                        {
                            if (receiveBuffer[0] == 0x2B || receiveBuffer[0] == 0x2D)
                            {
                                rotationDirection = receiveBuffer[0];
                                result = CommResult.None;
                                break;
                            }
                        }
                    }
                }

                timeElapsed = timer.GetElapsedSeconds();
            }

            // Timeout is reported only if the clock ran out; an early exit from a closed socket
            // returns before this point.
            if (result != CommResult.None)
            {
                if (timeElapsed > timeoutSeconds)
                    result = CommResult.TimeoutRead;
            }

            if (result != CommResult.None)
            {
                Logger.Instance.WriteLine(result.ToString() + " command : " + ((char)commandBytes[0]) + ", time : " + timeElapsed.ToString());
            }

            return result;
        }

        /// <summary>
        /// Fixed-length request/reply: flush stale input, send, then gather datagrams into
        /// receiveBuffer until expectedBytes have arrived or the timeout passes. Success returns
        /// CommResult.None with receivedBytes pointing at the shared buffer; the caller must hold
        /// _commandLock.
        /// </summary>
        private CommResult SendCommand(byte[] command, out byte[] receivedBytes, int expectedBytes, int timeout)
        {
            // This method is ok for PipeProfiler which replies as soon
            // as a command has been received
            // Do not use this method for commands which need a rapid reply
            // e.g. moving motor
            CommResult result = CommResult.NotSpecified;
            // The caller receives the shared buffer itself, so reply bytes must be read before the
            // next command.
            receivedBytes = receiveBuffer;

            // Flushing first keeps replies from earlier commands from being counted toward this
            // reply.
            ClearReceiveBuffer();

            try
            {
                socket.SendTo(command, remoteEndPoint);
            }
            catch (SocketException e)
            {
                Logger.Instance.WriteLine("EthernetProfilerDevice SendCommand SendTo " + e.Message);
                return result;
            }
            catch (ArgumentNullException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }

            timer.Reset();
            double timeElapsed = 0;
            double timeoutSeconds = (double)timeout / 1000.0;

            try
            {
                // The socket timeout equals the whole window, so one silent wait can use up all of
                // it before the loop checks the clock.
                socket.ReceiveTimeout = timeout;
            }
            catch (SocketException e)
            {
                Logger.Instance.WriteLine("EthernetProfilerDevice SendCommand ReceiveTimeout " + e.Message);
                return result;
            }
            catch (ArgumentNullException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }

            int receiveCount = 0;
            int i = 0;
            // Example: with 13 bytes expected, datagrams of 8 and 5 bytes give i = 8 and then 13,
            // ending the loop with success.
            while (i < expectedBytes && timeoutSeconds > timeElapsed)
            {
                int receivedLength = 0;

                try
                {
                    // A SocketException from a receive timeout is swallowed; the loop rechecks the
                    // elapsed time.
                    receivedLength = socket.ReceiveFrom(receiveBuffer, i, receiveBuffer.Length - i, SocketFlags.None, ref remoteEndPoint);
                    receiveCount++;
                }
                catch (SocketException)
                {
                    // Keep trying
                }
                catch (ArgumentNullException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    // Carry on trying
                }
                catch (ObjectDisposedException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    return result;
                }
                catch (System.Security.SecurityException e)
                {
                    Logger.Instance.WriteLine(e.Message);
                    return result;
                }

                if (receivedLength > 0)
                {
                    // Extra bytes past the expected count are logged and left uncounted, so
                    // success still needs exactly expectedBytes.
                    if (receivedLength + i > expectedBytes)
                    {
                        receivedLength = expectedBytes - i;
                        Logger.Instance.WriteLine("Received too many bytes for message " + command[0]);
                    }

                    i += receivedLength;
                }

                timeElapsed = timer.GetElapsedSeconds();
            }

            // Success needs the exact byte count; otherwise TimeoutRead is reported if the window
            // elapsed, and NotSpecified remains for other exits.
            if (i == expectedBytes)
                result = CommResult.None;
            else if (timeElapsed > timeoutSeconds)
                result = CommResult.TimeoutRead;

            if (result != CommResult.None)
            {
                Logger.Instance.WriteLine(result.ToString() + " command : " + ((char)command[0]) + ", time : " + timeElapsed.ToString() + ", Received " + i + " out of " + expectedBytes + " bytes");
            }

            return result;
        }

        /// <summary>
        /// Single-shot exchange: flush, send, and accept whatever the first datagram holds; any
        /// positive length counts as success and is returned through receivedLength. The caller
        /// must hold _commandLock.
        /// </summary>
        private CommResult SendCommand(byte[] command, out byte[] receivedBytes, out int receivedLength, int waitPeriod)
        {
            // This method is suitable for commands which need immediate reply
            // e.g. moving motor
            CommResult result = CommResult.NotSpecified;
            receivedBytes = receiveBuffer;
            receivedLength = 0;

            ClearReceiveBuffer();

            try
            {
                // The receive timeout is set before sending, with 10 ms added to the requested
                // wait, so the reply cannot arrive before the timeout is in place.
                socket.ReceiveTimeout = waitPeriod + 10;
                socket.SendTo(command, remoteEndPoint);
            }
            catch (SocketException e)
            {
                Logger.Instance.WriteLine("EthernetProfilerDevice SendCommand with wait SendTo " + ((char)command[0]) + e.Message);
                return result;
            }
            catch (ArgumentNullException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Instance.WriteLine(e.Message);
                return result;
            }

            try
            {
                // Only one receive is made, so a reply split over several datagrams yields just
                // its first part.
                receivedLength = socket.ReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref remoteEndPoint);
            }
            catch (SocketException e)
            {
                Logger.Instance.WriteLine("EthernetProfilerDevice SendCommand with wait ReceiveFrom " + ((char)command[0]) + e.Message);
            }
            catch (ArgumentNullException e)
            {
                Logger.Instance.WriteLine(e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Logger.Instance.WriteLine(e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Logger.Instance.WriteLine(e.Message);
            }

            // Receive errors are only logged; receivedLength stays 0 and the result stays
            // NotSpecified.
            if (receivedLength > 0)
                result = CommResult.None;

            return result;
        }
        #endregion
    }
}
