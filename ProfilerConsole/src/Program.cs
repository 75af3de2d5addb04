/*
 * Finds a pipe profiler, or uses one given by IP address, applies scan settings to it, then sweeps
 * repeatedly and saves each sweep as a numbered .img2 file until a console signal clears running.
 * Main and the console control handler share running and resetEvent. The handler stops the loop,
 * then waits up to 5 s for Main to close the log and set resetEvent. This lets the current sweep
 * and the closing log line finish before the process ends. New file numbers continue after the
 * highest number already in the save directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using TalmeLor;

using CommandLine;

using ProfilerLib;
using ProfilerLib.Device;
using ProfilerLib.Data;
using ProfilerLib.Data.IMG2;
using ProfilerLib.PipeProfiler;

namespace ProfilerConsole
{
    class Program
    {
        /// <summary>
        /// Read by the scan loop in Main and cleared by Handler, which runs on the thread that
        /// delivers the console signal.
        /// </summary>
        static bool running = true;
        /// <summary>
        /// Set as the last step of Main. Handler waits on it so the process is not torn down
        /// mid-save.
        /// </summary>
        static ManualResetEventSlim resetEvent = new ManualResetEventSlim();

        // Console signal handling
        // http://stackoverflow.com/questions/2171974/how-do-i-catch-ctrl-c-in-net
        enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        private delegate bool EventHandler(CtrlType sig);
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable for the
        /// life of the process.
        /// </summary>
        static EventHandler _handler;

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        /// <summary>
        /// For Ctrl-C, close, logoff and shutdown, it stops the scan loop and waits up to 5000 ms
        /// for Main to finish. It then returns false so the signal goes on to its default handling.
        /// Any other signal, such as Ctrl-Break, only returns false and leaves the loop running.
        /// </summary>
        private static bool Handler(CtrlType sig)
        {
            switch (sig)
            {
                case CtrlType.CTRL_C_EVENT:
                    running = false;
                    resetEvent.Wait(5000);
                    return false;

                case CtrlType.CTRL_LOGOFF_EVENT:
                    running = false;
                    resetEvent.Wait(5000);
                    return false;

                case CtrlType.CTRL_SHUTDOWN_EVENT:
                    running = false;
                    resetEvent.Wait(5000);
                    return false;

                case CtrlType.CTRL_CLOSE_EVENT:
                    running = false;
                    resetEvent.Wait(5000);
                    return false;

                default:
                    return false;
            }
        }

        static void Main(string[] args)
        {
            _handler += new EventHandler(Handler);
            try
            {
                SetConsoleCtrlHandler(_handler, true);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No kernel32 (Mono): Ctrl-C reaches the same handler. Its false leaves the event
                // uncancelled, so the process then ends as on Windows.
                Console.CancelKeyPress += (sender, e2) => { e2.Cancel = Handler(CtrlType.CTRL_C_EVENT); };
            }

            Logger l = new Logger();
            l.OutputToConsole = true;

            Options options = new Options();

            // If parsing fails, options keeps the defaults from new Options(). Its SavePath is
            // null, so Main later returns without scanning.
            var parser = Parser.Default.ParseArguments<Options>(args);
            if (parser.GetType() == typeof(Parsed<Options>))
            {
                options = ((Parsed<Options>)parser).Value;
            }

            if (options.LogFile != null)
            {
                l.RecordToFile(options.LogFile);
            }

            // Get Current Date and Time
            l.WriteLineNoTimestamp("" + DateTime.Now);

            // Echoes the arguments separated by spaces, or "none" when there are none.
            StringBuilder argList = new StringBuilder();
            if(args.Length == 0)
            {
                argList.Append("none");
            }
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    argList.Append(args[i] + " ");
                }
            }
            l.WriteLine("Arguments : " + argList.ToString());

            // Find highest numbered file in save path
            int offset = 0;
            string savePath = "";
            if (options.SavePath != null)
            {
                DirectoryInfo dir = null;
                try
                {
                    dir = new DirectoryInfo(options.SavePath);
                }
                catch (ArgumentException)
                {
                    l.WriteLine("Invalid save directory");
                    return;
                }
                catch (System.Security.SecurityException)
                {
                    l.WriteLine("Invalid save directory");
                    return;
                }
                if (!dir.Exists)
                {
                    try
                    {
                        dir.Create();
                    }
                    catch (System.IO.IOException)
                    {
                        l.WriteLine("Failed to create save directory");
                        return;
                    }
                }
                else
                {
                    // A name like "0000012.img2" loses its 5-character ".img2" and parses to 12,
                    // so offset becomes 13. Names that are not numeric, or that are too large for
                    // an int, are skipped by the empty catches. A newly created directory keeps
                    // offset 0.
                    FileInfo[] fileInfo = dir.GetFiles("*.img2");
                    for (int i = 0; i < fileInfo.Length; i++)
                    {
                        try
                        {
                            int length = fileInfo[i].Name.Length;
                            int number = Convert.ToInt32(fileInfo[i].Name.Substring(0, length - 5));
                            if (number + 1 > offset)
                            {
                                offset = number + 1;
                            }
                        }
                        catch (FormatException)
                        {

                        }
                        catch (OverflowException)
                        {

                        }
                    }
                }
                // The full path is combined with each generated file name in the scan loop.
                savePath = dir.FullName;
            }
            else
            {
                // Without a save path nothing else runs.
                return;
            }

            // Set Device
            NetworkID deviceID = null;
            bool connectedBeforeConfig = false;
            // An explicit IP address skips discovery. In that case connectedBeforeConfig only
            // becomes true if GetVersion succeeds.
            if (options.IPAddress != null)
            {
                IPAddress ip;
                if (IPAddress.TryParse(options.IPAddress, out ip))
                {
                    deviceID = new NetworkID
                    {
                        DeviceIPAddress = ip,
                        HostPCIPAddress = IPAddress.Any
                    };
                }
                else
                {
                    l.WriteLine("Invalid IP Address Chosen");
                    // Waits for a key so the message can be read before the process exits.
                    Console.ReadKey();
                    return;
                }
            }
            else
            {
                // try to autodetect
                ManualResetEventSlim mre = new ManualResetEventSlim();
                PipeProfilerDiscovery pipeDiscovery = new PipeProfilerDiscovery();
                // Discovery is given mre to signal when replies are in. Otherwise the wait gives
                // up after 5000 ms, and the first detected device, if any, is used.
                pipeDiscovery.SendDiscoveryMessage(mre);
                // wait for all can find unit replies, or check the found units after the timeout
                mre.Wait(5000);
                if (pipeDiscovery.DetectedIDs.Count > 0)
                {
                    deviceID = pipeDiscovery.DetectedIDs[0];
                    connectedBeforeConfig = true;
                    l.WriteLine("Pipe Profiler Detected: " + deviceID.DeviceIPAddress + " " + deviceID.MACAddress + " " + deviceID.SerialNumber);
                }
            }

            if (deviceID == null)
            {
                l.WriteLine("Invalid DeviceID or no device detected");
                return;
            }

            PipeProfilerDevice device = new PipeProfilerDevice(deviceID);
            device.Connect();
            string versionString;
            // A successful version read marks the device as reachable. Configuration and scanning
            // only run when connectedBeforeConfig is true.
            if (device.GetVersion(out versionString))
            {
                connectedBeforeConfig = true;
            }
            // Carriage returns are replaced so the version stays on one log line.
            versionString = versionString.Replace('\r', ' ');
            l.WriteLine("Firmware Version : " + versionString);

            ScanningParameters sp = new ScanningParameters();

            sp.SetRange(options.Range, options.Samples, options.VOS);

            // Clamps transmit power to 0..7 before the byte cast; for example, 9 becomes 7 and -2
            // becomes 0.
            if (options.TxPower < 0)
            {
                options.TxPower = 0;
            }
            else if (options.TxPower > 7)
            {
                options.TxPower = 7;
            }

            sp.TxPower = (byte)options.TxPower;
            // Option values in degrees are converted by ProfilerDeviceHelper before being stored
            // in the scanning parameters.
            sp.ArcSize = ProfilerDeviceHelper.GetArcSizeFromAngle(options.ScanArc);

            sp.CentreAngle = ProfilerDeviceHelper.GetCentreAngleFromAngle(options.CentreAngle);

            sp.StepSize = ProfilerDeviceHelper.GetStepSize(options.StepSize);

            int numberOfFilesSaved = 0;

            // only run if we have connected
            if (connectedBeforeConfig)
            {
                // Apply settings to the device
                l.WriteLine("Setting Parameters");
                l.WriteLineNoTimestamp("\tArc Size :\t\t" + sp.ArcSize);
                l.WriteLineNoTimestamp("\tCentre Angle :\t\t" + sp.CentreAngle);
                l.WriteLineNoTimestamp("\tRange :\t\t\t" + sp.Range + " m");
                l.WriteLineNoTimestamp("\tVOS :\t\t\t" + sp.VOS + " m/s");
                l.WriteLineNoTimestamp("\tOversamples :\t\t" + sp.Oversamples);
                l.WriteLineNoTimestamp("\tSamples :\t\t" + sp.Samples);
                l.WriteLineNoTimestamp("\tSampleRate :\t\t" + sp.SampleRate);
                l.WriteLineNoTimestamp("\tPulse Width :\t\t" + sp.PulseWidth);
                l.WriteLineNoTimestamp("\tRepeat Rate :\t\t" + sp.RepeatRate);
                l.WriteLineNoTimestamp("\tStep Size :\t\t" + sp.StepSize);
                l.WriteLineNoTimestamp("\tTransmit Power :\t" + sp.TxPower);
                // A failed apply is only logged. Scanning still starts with whatever settings the
                // device holds.
                if (!device.ApplySettings(sp, true))
                {
                    l.WriteLine("Failed to set Parameters");
                }

                // Start Scan
                l.WriteLine("Starting Scan");
                byte[] result = null;
                bool reverse = false;
                // running is checked only between sweeps, so a sweep already under way completes
                // and is saved before the loop ends.
                while (running)
                {
                    SensorData sensorData = new SensorData();
                    // Sensor data and the timestamp are taken before the sweep, so each file
                    // records the state at the start of its sweep.
                    device.GetSensorData(out sensorData);

                    DateTime timestamp = DateTime.Now;

                    // Each sweep replaces result and reverse; no blanking, forward alignment.
                    if (device.PerformSweep(out result, out reverse, options.CompensationSteps, 0, HeadAlignment.Forward))
                    {
                        IMG2File file = new IMG2File()
                        {
                            SensorData = sensorData,
                            UWUFirmwareVersion = device.UWUFirmwareVersion,
                            UWUSN = device.UWUSerialNumber,
                            UWUType = device.UWUType,
                            DAQFirmwareVersion = device.DAQFirmwareVersion,
                            DAQSN = device.DeviceID.SerialNumber,
                            DAQType = DAQType.PipeProfiler,
                            TimeStamp = timestamp
                        };
                        file.SetData(device.Configuration, result);
                        // Files are numbered from offset with seven-digit padding; with offset 13,
                        // the third saved file (numberOfFilesSaved 2) is "0000015.img2".
                        file.Save(Path.Combine(savePath, (offset + numberOfFilesSaved).ToString("0000000") + ".img2"));
                        numberOfFilesSaved++;
                    }
                    else
                    {
                        // A failed sweep saves nothing and is not counted, and the loop goes
                        // straight to the next attempt.
                        l.WriteLine("Perform Sweep Failed");
                    }
                }

                l.WriteLine("Closing : " + numberOfFilesSaved + " files saved");
            }
            // The log is closed before resetEvent is set, so a waiting Handler lets the process
            // end only after the last lines are written.
            l.StopRecordingToFile();
            resetEvent.Set();
        }

        /// <summary>
        /// Holds the command-line options filled in by the CommandLine parser. Only SavePath is
        /// required, and the property initializers supply the defaults for the rest.
        /// </summary>
        public class Options
        {
            [Option('i', "ip", Required = false, HelpText = "IP Address of Pipe Profiler Interface.")]
            public string IPAddress { get; set; }

            [Option('l', "log", Required = false, HelpText = "Filename of log file.")]
            public string LogFile { get; set; }

            [Option('p', "path", Required = true, HelpText = "Save path for generated image files")]
            public string SavePath { get; set; }

            [Option('x', "compensation", Required = false, HelpText = "Compensation steps to stabilise image. Default value is 0.")]
            public short CompensationSteps { get; set; } = 0;

            [Option('r', "range", Required = false, HelpText = "Range in metres. Default value is 1.")]
            public double Range { get; set; } = 1;

            [Option('s', "samples", Required = false, HelpText = "Requested resolution. Default value is 400.")]
            public ushort Samples { get; set; } = 400;

            [Option('v', "vos", Required = false, HelpText = "Velocity of Sound in metres per second. Default value is 1500.")]
            public double VOS { get; set; } = 1500;

            [Option('t', "txPower", Required = false, HelpText = "Transmit Power 0-7. Default value is 4.")]
            public int TxPower { get; set; } = 4;

            [Option('c', "centreAngle", Required = false, HelpText = "Centre angle for the scan in degrees. Default value is 180.")]
            public double CentreAngle { get; set; } = 180;

            [Option('a', "scanArc", Required = false, HelpText = "Scan coverage angle in degrees. Default value is 360.")]
            public double ScanArc { get; set; } = 360;

            [Option('d', "stepSize", Required = false, HelpText = "Size of each motor step in degrees. Default value is 0.9.")]
            public double StepSize { get; set; } = 0.9;
        }
        
        static void HandleParseError(IEnumerable<Error> errs)
        {
        }
    }
}
