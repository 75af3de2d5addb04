/*
 * Runs the built ProfilerDiscovery, ProfilerSetStaticIP and ProfilerConsole programs under mono
 * through bash, and drives ProfilerLib's PipeProfilerDevice against an in-process
 * PipeProfilerUnit. The programs find the source tree by walking up to Program.sln, and programs
 * that broadcast run inside network namespaces, with the UNIT variable passed through to the
 * script. The xUnit collection keeps these tests from running in parallel with others that use the
 * same UDP port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using ProfilerLib;
using ProfilerLib.Data;
using ProfilerLib.Device;
using ProfilerLib.PipeProfiler;
using Units;
using Xunit;

namespace Tests
{
    // The programs and ProfilerLib against the pipe profiler unit: on 127.0.0.1 in-process, or where
    // they broadcast, in the namespaces stubs/netns.sh makes (as root).
    [Collection("UDP port 12345")]
    public class PipeProfilerTests
    {
        static readonly string root = FindRoot();
        static readonly IPAddress loopback = IPAddress.Loopback;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Program.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        static string Exe(string folder, string name)
        {
            return "mono " + Path.Combine(root, folder, "bin/Debug/net48", name + ".exe");
        }

        static readonly string discovery = Exe("ProfilerDiscovery", "ProfilerDiscovery");
        static readonly string setStaticIP = Exe("ProfilerSetStaticIP", "ProfilerSetStaticIP");

        // Runs a shell command line; stdin stays open for the caller until it ends.
        static Process Start(string command, string unit = null)
        {
            // Standard input is redirected so a caller can type into the program, as the console
            // test does with Ctrl+C; standard output is redirected so it can be read.
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"" + command + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // UNIT is set only when a value is given; the discovery test passes an empty string to
            // get the no-devices case.
            if (unit != null)
                info.EnvironmentVariables["UNIT"] = unit;
            return Process.Start(info);
        }

        static string InNamespaces(string command, string unit = null)
        {
            // The command is wrapped in single quotes inside the namespace script's bash call, so
            // it cannot contain single quotes of its own.
            using (Process p = Start(Path.Combine(root, "stubs/netns.sh") + " bash -c '" + command + "'", unit))
            {
                // All output is read before waiting for exit, so a full pipe cannot block the
                // child.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return output;
            }
        }

        [Fact]
        public void DiscoveryListsTheUnitOrNone()
        {
            Assert.Contains("Pipe Profiler Detected:\t\t10.77.0.2\t0200000004D2\t1234", InNamespaces(discovery));
            Assert.Contains("No Devices Detected", InNamespaces(discovery, ""));
        }

        [Fact]
        public void StaticIPIsSetAndClearedBySerial()
        {
            string output = InNamespaces(setStaticIP + " -i 10.77.0.50 -n 1234; " + setStaticIP + " -i 10.77.0.51 -n 999; " +
                discovery + "; " + setStaticIP + " -i 0.0.0.0 -n 1234; " + discovery + "; " + setStaticIP + " -i 10.77.0.300 -n 1234");
            string[] found = output.Split('\n').Where(l => l.StartsWith("Pipe Profiler Detected")).ToArray();

            // Only the two discovery runs print a detection: the first shows .50, the second shows
            // the default .2 again after the clear, and serial 999 changed nothing.
            Assert.Equal(2, found.Length);
            Assert.Contains("\t10.77.0.50\t", found[0]);
            Assert.Contains("\t10.77.0.2\t", found[1]);
            // The address with octet 300 is rejected, and that message is the last output.
            Assert.EndsWith("Invalid IP Address Chosen", output.Trim());
        }

        [Fact]
        public void ConsoleScansIntoNumberedFilesUntilCtrlC()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pipescan" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            // An empty 0000041.img2 is made first, so the console must number its files from
            // 0000042 on.
            File.WriteAllBytes(Path.Combine(dir, "0000041.img2"), new byte[0]);
            string log = Path.Combine(dir, "scan.log");
            try
            {
                // script runs the console under a pseudo-terminal, so the \x03 byte written to
                // stdin arrives as Ctrl+C.
                using (PipeProfilerUnit unit = new PipeProfilerUnit(loopback, 1234))
                using (Process p = Start("script -qfec '" + Exe("ProfilerConsole", "ProfilerConsole") + " -i 127.0.0.1 -p " + dir +
                    " -l " + log + " -r 2 -s 500 -a 180 -c 90 -d 1.8 -t 9' /dev/null"))
                {
                    // Output is read in the background so the pipe keeps draining while the test
                    // waits.
                    var output = p.StandardOutput.ReadToEndAsync();
                    // Waits at most 600 × 100 ms = 60 s for the third file to appear, which means
                    // 0000042 is complete.
                    for (int i = 0; i < 600 && !File.Exists(Path.Combine(dir, "0000043.img2")); i++)
                        Thread.Sleep(100);
                    p.StandardInput.Write("\x03");
                    p.StandardInput.Flush();
                    Assert.True(p.WaitForExit(60000));

                    // The pre-made empty file is not counted.
                    int saved = Directory.GetFiles(dir, "*.img2").Length - 1;
                    Assert.True(saved >= 2);
                    foreach (string line in new[] { "Transmit Power :\t7", "Starting Scan", "Closing : " + saved + " files saved" })
                    {
                        Assert.Contains(line, output.Result);
                        Assert.Contains(line, File.ReadAllText(log));
                    }

                    // The swath the unit sent: 100 pings 1.8° apart from 0°, the wall where the unit put it.
                    IMG2File file = new IMG2File();
                    Assert.True(file.Load(Path.Combine(dir, "0000042.img2")));
                    Assert.Equal(ArcSize.arc180Degree, file.Settings.ArcSize);
                    Assert.Equal(UWUType.Profiler1512, file.UWUType);
                    Assert.Equal(100, file.Swath.Sectors);
                    for (int k = 0; k < 100; k++)
                        Assert.Equal(unit.Ping(2 * k), file.Swath.Data.Skip(k * file.Settings.Samples).Take(file.Settings.Samples));
                }

                // A line logged once the log file is stopped goes to no file
                Type loggerType = Assembly.Load("ProfilerConsole").GetType("ProfilerConsole.Logger");
                // The Logger is reached by reflection from the console program's assembly.
                object logger = Activator.CreateInstance(loggerType);
                loggerType.GetMethod("RecordToFile").Invoke(logger, new object[] { log });
                loggerType.GetMethod("StopRecordingToFile").Invoke(logger, null);
                loggerType.GetMethod("WriteLine").Invoke(logger, new object[] { "after the log" });
                Assert.DoesNotContain("after the log", File.ReadAllText(log));

                // Found by discovery: a short datagram ahead of the unit's reply (from a responder beside the program,
                // while the unit waits on ARP) leaves discovery's signal unset, and the unit found is still taken
                Assert.Contains("Pipe Profiler Detected: 10.77.0.2", InNamespaces("A=/proc/sys/net/ipv4/conf/$(ls /sys/class/net | grep nn)/arp_ignore; " +
                    "echo 8 > $A; socat UDP4-RECVFROM:30303 SYSTEM:\\\"echo x; sleep 0.5; echo 0 > $A\\\" & timeout 9 " + Exe("ProfilerConsole", "ProfilerConsole") + " -p " + dir));
            }
            finally
            {
                // Removes the scan files and the log, recursively.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Both ends use loopback. Connect succeeds with no unit listening, as the failure test
        /// relies on.
        /// </summary>
        static PipeProfilerDevice Connect()
        {
            PipeProfilerDevice device = new PipeProfilerDevice(new NetworkID { DeviceIPAddress = loopback, HostPCIPAddress = loopback });
            Assert.True(device.Connect());
            return device;
        }

        [Fact]
        public void DeviceDrivesTheUnit()
        {
            // Backlash 3 on the unit is matched by the 3 passed to PerformSweep below.
            using (PipeProfilerUnit unit = new PipeProfilerUnit(loopback, 1234) { Backlash = 3 })
            {
                PipeProfilerDevice device = Connect();
                string version;
                Assert.True(device.GetVersion(out version));
                Assert.Equal(UWUType.Profiler1512, device.UWUType);
                Assert.Equal(new Version(3, 0), device.UWUFirmwareVersion);
                Assert.Equal(new Version(1, 20, 0, 3), device.DAQFirmwareVersion);
                Assert.True(device.ApplySettings(new ScanningParameters(), true));

                SensorData sensor;
                int ticks;
                bool end;
                Assert.Equal(TalmeLor.CommResult.None, device.LocateToZeroPosition());
                // From the zero position, the first anticlockwise step reports the end stop.
                Assert.True(device.StepAntiClockwise(out end) && end);
                Assert.True(device.StepClockwise(out end) && !end && device.StepClockwise(out end));
                Assert.Equal(TalmeLor.CommResult.None, device.GetSensorData(out sensor));
                // Two clockwise steps from zero leave the motor at 2.
                Assert.Equal(2, sensor.MotorPosition);
                // Pitch and roll come back in radians and are checked in degrees.
                Assert.Equal(5, sensor.Pitch * 180 / Math.PI, 0);
                Assert.Equal(-3, sensor.Roll * 180 / Math.PI, 0);
                Assert.Equal(21.5, sensor.Temperature, 3);
                Assert.Equal(24, sensor.SupplyVoltage, 3);
                Assert.Equal(TalmeLor.CommResult.None, device.GetCableCount(out ticks));
                Assert.Equal(1234, ticks);
                byte[] ping;
                Assert.True(device.Transmit(out ping));
                // The ping sent at motor position 2 equals unit.Ping(2).
                Assert.Equal(unit.Ping(2), ping);

                // Both ways round, compensation undoes the backlash and the first 5 cm are blanked.
                int samples = device.Configuration.Samples;
                // Samples per unit of range times 0.05 gives the samples in 5 cm; for example 500
                // samples over 10 gives 2.5, rounded up to 3.
                int blanked = (int)Math.Ceiling(samples / device.Configuration.Range * 0.05);
                // Concatenates pings 0 to 399 with each one's first blanked samples set to zero.
                byte[] expected = Enumerable.Range(0, 400).SelectMany(k => unit.Ping(k).Select((b, i) => i < blanked ? (byte)0 : b)).ToArray();
                for (int sweep = 0; sweep < 2; sweep++)
                {
                    byte[] data;
                    bool clockwise;
                    Assert.True(device.PerformSweep(out data, out clockwise, 3, 0.05, HeadAlignment.Forward));
                    // The first sweep runs clockwise and the second anticlockwise, yet both must
                    // give data in the same order.
                    Assert.Equal(sweep == 0, clockwise);
                    Assert.Equal(expected, data);
                }
                device.Disconnect();
            }
        }

        [Fact]
        public void DeviceFailsWithoutUnitAndOnALostPing()
        {
            PipeProfilerDevice device = Connect();
            string version;
            // With no unit answering, both GetVersion and ApplySettings fail.
            Assert.False(device.GetVersion(out version));
            Assert.False(device.ApplySettings(new ScanningParameters(), true));

            using (PipeProfilerUnit unit = new PipeProfilerUnit(loopback, 1234))
            {
                // The same device works once the unit is up, without connecting again.
                Assert.True(device.ApplySettings(new ScanningParameters(), true));
                unit.LoseNextPing = true;
                byte[] data;
                bool clockwise;
                Assert.False(device.PerformSweep(out data, out clockwise, 0, 0, HeadAlignment.Forward));
                // The lost ping fails only the sweep it falls in; the next sweep succeeds.
                Assert.True(device.PerformSweep(out data, out clockwise, 0, 0, HeadAlignment.Forward));
            }
            device.Disconnect();
        }
    }
}
