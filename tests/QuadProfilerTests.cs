/*
 * Tests for the QuadProfiler code, which talks to its unit over UDP on the loopback address. Most
 * tests run a QuadProfilerUnit, which answers commands on loopback. They drive it through
 * QuadProfilerDevice for commands, through CommInterface for finding and losing the link, and
 * through QuadProfilerConfiguration for range, TVG and filter tables. The last test binds a bare
 * UdpClient to port 12345 instead, one that stays silent or sends only two bytes back, and checks
 * that every device call returns false rather than throwing. The collection attribute stops these
 * tests from running at the same time as each other.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProfilerLib.QuadProfiler;
using TalmeLor;
using Units;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so only one test holds UDP port 12345
    /// at a time.
    /// </summary>
    [Collection("UDP port 12345")]
    public class QuadProfilerTests
    {
        /// <summary>
        /// Each call builds a new device on a fresh UDPDevice aimed at loopback, so no socket state
        /// carries over between calls.
        /// </summary>
        static QuadProfilerDevice NewDevice()
        {
            return new QuadProfilerDevice(new UDPDevice(IPAddress.Loopback));
        }

        [Fact]
        public void DrivesQuadUnit()
        {
            // Disposing the unit at the end of the using block frees its port for the next test.
            using (new QuadProfilerUnit(IPAddress.Loopback))
            {
                QuadProfilerDevice device = NewDevice();
                QuadProfilerConfiguration configuration = new QuadProfilerConfiguration { ResolutionChoice = 256, SelectedRangeIndex = 4, TxPower = 40, SectorAngle = Math.PI / 2, FlipData = false };
                // The second argument forces the update. device.Configuration then holds the
                // values the unit returned.
                Assert.True(device.UpdateSettings(configuration, true));
                // A request for 256 cells comes back as 257, and range index 4 gives 10 m.
                Assert.Equal(257, device.Configuration.ActualResolution);
                Assert.Equal(10, device.Configuration.ActualRange);
                Assert.False(device.Configuration.FlipData);

                Assert.True(device.GetFirmwareVersion(out string version, out ushort serial));
                Assert.Equal("GQ 3945", version);
                Assert.Equal(1001, serial);
                Assert.True(device.SetFPGAPowerAndResetTest(out double dieTemperature, out double vccint, out double vccaux));
                // The die temperature must be about 39 and VCCAUX about 1.8.
                Assert.InRange(dieTemperature, 38.5, 39.5);
                Assert.InRange(vccaux, 1.79, 1.81);

                Assert.True(device.Transmit(out double time, out double temperature, out double pitch, out double roll));
                // time is seconds since midnight. Adding 86400 and taking the remainder keeps the
                // difference positive across midnight, and it must be under 10 s.
                Assert.InRange((DateTime.Now.TimeOfDay.TotalSeconds - time + 86400) % 86400, 0, 10);
                Assert.Equal(12, temperature);
                Assert.InRange(pitch, 2.49, 2.51);
                Assert.InRange(roll, -1.26, -1.24);
                // The wall 1 m ahead lies in cell 25 of 257 over 10 m, and 1.41 m away at the
                // edges of the 90 degree sector; the receiver shading makes sector 191 strong and
                // sector 0 weak, so a flip would show
                byte[] image = new byte[257 * 192];
                // The image is laid out cell by cell, 192 sectors each, so a cell's sector s is at
                // cell × 192 + s.
                Assert.True(device.GetImagingData(image, 257, 192));
                Assert.Equal(0, image[24 * 192 + 96]);
                Assert.NotEqual(0, image[25 * 192 + 96]);
                // 1.41 m at 10 m over 257 cells is cell 1.41 × 25.7 ≈ 36. Sector 191 must be over
                // four times sector 0, with sector 0 still above zero.
                Assert.True(image[36 * 192 + 191] > 4 * image[36 * 192]);
                Assert.NotEqual(0, image[36 * 192]);

                FirFilterCoefficients fir = new FirFilterCoefficients();
                // Scale(32768, 1) turns the coefficients into the unsigned 16-bit values
                // LoadFIRCoeffs sends.
                fir.Scale(32768, 1);
                // The first argument picks the channel: 0 gets the 1.8 MHz set and 3 gets the 2.1
                // MHz set.
                Assert.True(device.LoadFIRCoeffs(0, fir.Channel1p8MHz));
                Assert.True(device.LoadFIRCoeffs(3, fir.Channel2p1MHz));

                Assert.True(device.SetPowerTest(1, 1));
                Assert.True(device.CaptureADCSampleData(0, out int[][] samples));
                // With the power test set, channel 3's sample 6 must lie in the upper half of the
                // 16-bit range.
                Assert.InRange(samples[3][6], 32769, 65535);
                Assert.True(device.TransmitTest(100, 2));
                byte[] a = new byte[1000], b = new byte[1000], c = new byte[1000], d = new byte[1000];
                Assert.True(device.GetImagingTest(a, b, c, d, 1000));
                // The third test buffer starts at 255 and has fallen to 0 by byte 400.
                Assert.Equal(255, c[0]);
                Assert.Equal(0, c[400]);

                // After the rotate options and a transmit, GetImagingData(out) allocates the
                // buffer itself, 100000 bytes, read here in rows of 1000.
                Assert.True(device.SetRotateOptions(3, 0));
                Assert.True(device.Transmit(out time, out temperature, out pitch, out roll));
                Assert.True(device.GetImagingData(out byte[] data));
                Assert.Equal(100000, data.Length);
                Assert.NotEqual(0, data[10 * 1000 + 500]);

                // With AutoPower, a range changed without a forced update sets the power and pulse for the range the
                // unit returns, not for the one before it.
                configuration.SelectedRangeIndex = 15;
                Assert.True(device.UpdateSettings(configuration, false));
                // The expected values come from the range and resolution the unit returned, run
                // through the same AutoConfigurePower.
                QuadProfilerConfiguration expected = new QuadProfilerConfiguration { ActualRange = device.Configuration.ActualRange, ActualResolution = device.Configuration.ActualResolution };
                expected.AutoConfigurePower();
                // Range index 15 gives 100 m.
                Assert.Equal(new[] { 100, expected.TxPower, expected.PulseLength }, new[] { (int)device.Configuration.ActualRange, device.Configuration.TxPower, device.Configuration.PulseLength });
            }
        }

        // the idle link is kept with MESV every 5 s and lost once the version lacks the identifier; Dispose ends the monitor thread
        [Fact]
        public void CommInterfaceKeepsAndLosesLink()
        {
            using (QuadProfilerUnit unit = new QuadProfilerUnit(IPAddress.Loopback))
            {
                // The link only counts as found while the firmware version reply carries this
                // identifier.
                CommInterface commInterface = new CommInterface(new UDPDevice(IPAddress.Loopback)) { Identifier = "GQ" };
                ManualResetEvent found = new ManualResetEvent(false), lost = new ManualResetEvent(false);
                int versionRequests = 0;
                commInterface.DeviceFound += (s, e) => found.Set();
                commInterface.DeviceLost += (s, e) => lost.Set();
                // IOReport sees every packet. Outgoing ones with the opcode letters S and V at
                // bytes 2 and 3 are version requests. The handler runs on the monitor's thread,
                // hence Interlocked.
                commInterface.IOReport += (s, e) =>
                {
                    if (e.IOType == IOType.Output && e.Data[2] == 0x53 && e.Data[3] == 0x56)
                        Interlocked.Increment(ref versionRequests);
                };
                commInterface.Start();
                try
                {
                    Assert.True(found.WaitOne(10000));
                    // A second request shows that the keep-alive repeats and is not only the first
                    // scan.
                    SpinWait.SpinUntil(() => versionRequests >= 2, 15000);
                    Assert.True(versionRequests >= 2);
                    // One more second with no DeviceLost shows that the keep-alive replies hold
                    // the link.
                    Thread.Sleep(1000);
                    Assert.True(commInterface.DeviceConnected);
                    Assert.False(lost.WaitOne(0));

                    // The unit's next version reply lacks the identifier, so the monitor must
                    // report the link lost.
                    unit.Version = "XQ 3945";
                    Assert.True(lost.WaitOne(15000));
                    Assert.False(commInterface.DeviceConnected);

                    // Disposed without a Stop, it stops its monitor thread: no scan follows
                    commInterface.Dispose();
                    // The count must not change over 4 s once Dispose has ended the thread.
                    int requests = versionRequests;
                    Thread.Sleep(4000);
                    Assert.Equal(requests, versionRequests);
                }
                finally
                {
                    // Dispose may be called a second time here, after the one in the try block,
                    // and must tolerate it.
                    commInterface.Dispose();
                }
            }
        }

        [Fact]
        public void ConfigurationRangeAndTvgTables()
        {
            // A default configuration estimates 437 cells over 2 m, with pulse length 5 and power
            // 7.
            QuadProfilerConfiguration configuration = new QuadProfilerConfiguration();
            int cells = 0;
            double range = 0;
            Assert.True(configuration.GetEstimatedRangeAndResolution(ref cells, ref range));
            Assert.Equal(437, cells);
            Assert.Equal(2, range);
            Assert.Equal(5, configuration.PulseLength);
            Assert.Equal(7, configuration.TxPower);
            // 50 cells are raised to 100; 100 m needs the longest cell period
            configuration.ResolutionChoice = 50;
            configuration.SelectedRangeIndex = 15;
            configuration.GetEstimatedRangeAndResolution(ref cells, ref range);
            Assert.Equal(427, cells);
            Assert.Equal(100, range);

            // The TVG table has at least 256 entries. With default settings, byte 0 is 127 and the
            // first array value is -79.667.
            Assert.Equal(127, configuration.TVGBytes[0]);
            Assert.Equal(-79.667, configuration.TVGArray[0], 3);
            // Raising the gain to 80 moves byte 0 to 128 and byte 255 to 193.
            configuration.TVGGain = 80;
            Assert.Equal(128, configuration.TVGBytes[0]);
            Assert.Equal(193, configuration.TVGBytes[255]);
            // Power 50 raises both ends further, to 191 and 224.
            configuration.TVGPower = 50;
            Assert.Equal(191, configuration.TVGBytes[0]);
            Assert.Equal(224, configuration.TVGBytes[255]);

            FirFilterCoefficients fir = new FirFilterCoefficients();
            fir.Scale(32768, 1);
            // After scaling, the coefficients are held as unsigned 16-bit values.
            Assert.Equal(7, fir.Channel1p8MHz[0]);
            Assert.Equal(65457, fir.Channel1p8MHz[1]);

            // Saved scan settings: the marker, the size of what follows it, then that many bytes.
            MemoryStream saved = new MemoryStream();
            Assert.True(new QuadScanParameters().Save(new BinaryWriter(saved)));
            // The marker takes 2 bytes and the Int32 size sits at offset 2, so the size is the
            // stream length less those 6 bytes.
            Assert.Equal(saved.Length - 6, BitConverter.ToInt32(saved.ToArray(), 2));
        }

        // A peer on the unit's port stays silent, then answers with the two opcode letters alone
        [Fact]
        public void ShortOrMissingReplyFails()
        {
            // The peer thread reads this flag on every command it receives, so switching it
            // changes the very next reply.
            bool answer = false;
            // Binding the unit's own port means the device's commands reach this peer instead.
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12345)))
            {
                // A background thread does not keep the process alive. Disposing the client at the
                // end of the using block ends Receive with one of the caught exceptions, and the
                // loop stops.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                            byte[] command = peer.Receive(ref host);
                            if (answer)
                                peer.Send(new byte[] { command[2], command[3] }, 2, host);
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();

                QuadProfilerDevice device = NewDevice();
                // With no reply the call fails and leaves version null.
                Assert.False(device.GetFirmwareVersion(out string version, out ushort serial));
                Assert.Null(version);
                Assert.False(device.UpdateSettings(new QuadProfilerConfiguration(), true));
                Assert.False(device.Transmit(out double time, out double temperature, out double pitch, out double roll));

                answer = true;
                // A two-byte reply echoes the opcode but is too short for any command, so every
                // call still returns false.
                Assert.False(device.GetFirmwareVersion(out version, out serial));
                Assert.False(device.SetFPGAPowerAndResetTest(out double dieTemperature, out double vccint, out double vccaux));
                Assert.False(device.UpdateSettings(new QuadProfilerConfiguration(), true));
                Assert.False(device.Transmit(out time, out temperature, out pitch, out roll));
                Assert.False(device.LoadFIRCoeffs(0, new FirFilterCoefficients().Channel1p8MHz));
            }
        }
    }
}
