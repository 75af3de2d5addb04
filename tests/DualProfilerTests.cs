/*
 * Drives the dual profiler device over UDP, first against a simulated unit to check parameter,
 * motor, version and capture commands end to end. It then runs against a bare peer that answers
 * every command with chosen datagrams, so that silent, mistyped and short replies can be shown to
 * fail. A separate test covers the parameter block's range checks. The device and the unit or peer
 * meet on port 12345, each test at its own loopback address.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ProfilerLib;
using ProfilerLib.Device;
using ProfilerLib.DualProfiler;
using Units;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so the two tests that bind port
    /// 12345 never hold it at the same time.
    /// </summary>
    [Collection("UDP port 12345")]
    public class DualProfilerTests
    {
        /// <summary>
        /// Builds a device aimed at the given unit address, with the loopback address as its second
        /// address; each test sends every command through one such instance.
        /// </summary>
        static DualProfilerDevice NewDevice(string address)
        {
            return new DualProfilerDevice(new NetworkID(7, null, IPAddress.Parse(address), IPAddress.Loopback, DeviceType.DualProfiler));
        }

        [Fact]
        public void DrivesDualUnit()
        {
            using (new DualProfilerUnit(IPAddress.Parse("127.0.0.7")))
            {
                DualProfilerDevice device = NewDevice("127.0.0.7");
                // A fresh unit reports 500 samples; the write-then-read that follows shows,
                // through ParameterBlock's == operator, that every written field comes back
                // unchanged.
                Assert.True(device.ReadParameters(out ParameterBlock parameters));
                Assert.Equal(500, parameters.Samples);
                ParameterBlock changed = new ParameterBlock { TxPulse = 20, MutePulse = 50, PreActiveDelay = 300, SampleInterval = 5, Samples = 800, SweepArc = 200, TiltStep = 10, RotateStep = 2, HeadOffset = 3 };
                Assert.True(device.WriteParameters(changed));
                Assert.True(device.ReadParameters(out parameters));
                Assert.True(parameters == changed);

                // 1000 is accepted, while 100 is refused with an exception rather than a false
                // result.
                Assert.True(device.SetFrequency(1000));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetFrequency(100));
                Assert.True(device.GetVersion(out string version));
                Assert.Equal("v2.10", version);
                Assert.True(device.GetType(out byte code));
                Assert.Equal(1, code);

                // After RotateToAngle(100) one clockwise step reports 101; after
                // ResetMotorPositions one anticlockwise step from zero wraps round to 399.
                Assert.True(device.RotateToAngle(100));
                Assert.True(device.RotateClockwise(out ushort rotate));
                Assert.Equal(101, rotate);
                Assert.True(device.ResetMotorPositions());
                Assert.True(device.RotateAntiClockwise(out rotate));
                Assert.Equal(399, rotate);

                // The wall 1 m away echoes 1333 us after the transmit: sample (1333 - 300) / 5
                Assert.True(device.TrasmitCaptureRotateClockwise(out rotate, out byte[] data));
                // With PreActiveDelay 300 and SampleInterval 5 from the written block, the echo
                // falls at sample 206.6, so sample 205 is still silent and 207 holds the echo; the
                // 800 bytes match the Samples written.
                Assert.Equal(399, rotate);
                Assert.Equal(800, data.Length);
                Assert.Equal(0, data[205]);
                Assert.NotEqual(0, data[207]);
                Assert.True(device.TrasmitCaptureRotateAntiClockwise(out rotate, out data));
                Assert.Equal(0, rotate);
                Assert.True(device.TurnMotorsOff());

                // Once disconnected, the same device fails its commands by returning false instead
                // of throwing.
                device.Disconnect();
                Assert.False(device.GetVersion(out version));
            }
        }

        [Fact]
        public void ParameterBlockRangeChecks()
        {
            // The block starts at each upper limit (Samples 1000, SweepArc 200, the steps and
            // HeadOffset 10), so one more than each is refused, as is zero for TxPulse,
            // SampleInterval and Samples.
            ParameterBlock block = new ParameterBlock { Samples = 1000, SweepArc = 200, TiltStep = 10, RotateStep = 10, HeadOffset = 10 };
            Assert.Throws<ArgumentOutOfRangeException>(() => block.TxPulse = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.SampleInterval = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.Samples = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.Samples = 1001);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.SweepArc = 201);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.TiltStep = 11);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.RotateStep = 11);
            Assert.Throws<ArgumentOutOfRangeException>(() => block.HeadOffset = 11);
            // A refused setter leaves the field as it was.
            Assert.Equal(1000, block.Samples);
        }

        // A peer on the unit's port answers every command with the datagrams in replies
        [Fact]
        public void RepliesOfWrongTypeOrShapeFail()
        {
            // The thread reads this variable afresh for each command, so assigning a new array
            // changes the next answers; it starts empty, so the first command gets no reply at
            // all.
            string[] replies = new string[0];
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.8"), 12345)))
            {
                // The background thread answers each datagram at the sender's endpoint; disposing
                // the client at the end of the using block makes Receive throw, and the catch
                // blocks end the loop quietly.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                            peer.Receive(ref host);
                            // The byte count is the string's length, which holds because ASCII
                            // encodes one byte per character.
                            foreach (string reply in replies)
                                peer.Send(Encoding.ASCII.GetBytes(reply), reply.Length, host);
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();

                DualProfilerDevice device = NewDevice("127.0.0.8");
                Stopwatch watch = Stopwatch.StartNew();
                // With no reply the read gives up after about a second; the bounds allow from 900
                // ms to 10 s.
                Assert.False(device.ReadParameters(out ParameterBlock parameters));
                Assert.InRange(watch.ElapsedMilliseconds, 900, 10000);

                // Two datagrams answer the read, and the device accepts them as a valid parameter
                // reply.
                replies = new[] { "c000064", "p0A1400640A1F464110" };
                Assert.True(device.ReadParameters(out parameters));
                Assert.Equal(500, parameters.Samples);
                // A reply of the wrong type fails both a write and a frequency change.
                replies = new[] { "U1" };
                Assert.False(device.WriteParameters(parameters));
                Assert.False(device.SetFrequency(1000));
                // Replies cut short fail the parameter read and the rotation.
                replies = new[] { "p0A1400640A1F4641" };
                Assert.False(device.ReadParameters(out parameters));
                replies = new[] { "c00006" };
                Assert.False(device.RotateClockwise(out ushort rotate));
                // A capture reply carrying 499 sample bytes, fewer than the 500 samples the
                // parameters report, fails and gives no data, yet the rotation is still filled in.
                replies = new[] { "d000064" + "0A1400640A1F464110" + new string('\x01', 499) };
                Assert.False(device.TrasmitCaptureRotateClockwise(out rotate, out byte[] data));
                Assert.Equal(100, rotate);
                Assert.Null(data);
            }
        }
    }
}
