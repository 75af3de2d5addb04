using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MarineLib.Serial;
using TalmeLor;
using Units;
using Xunit;

namespace Tests
{
    // Each serial unit is a socat pseudo-terminal under /dev (root); the replies are timed, so these run alone.
    [CollectionDefinition("Serial units", DisableParallelization = true)]
    public class SerialUnitCollection { }

    [Collection("Serial units")]
    public class SerialTests
    {
        [DllImport("libc", SetLastError = true)]
        static extern int unshare(int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int mount(string source, string target, string type, IntPtr flags, IntPtr data);

        // ScanForDevice writes to every port Mono lists, this machine's own /dev/ttyS0 among them. So it runs
        // on a thread with a mount namespace of its own (CLONE_NEWNS, mounts private to it), where each
        // listed port but the unit's is /dev/null (a bind mount), which the scan can't open as a port.
        static void ScanForOnly(SerialDevice device, string portName)
        {
            Exception error = null;
            Thread scan = new Thread(() =>
            {
                try
                {
                    if (unshare(0x20000) != 0 || mount("none", "/", null, (IntPtr)0x44000, IntPtr.Zero) != 0)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    foreach (string port in SerialPort.GetPortNames())
                    {
                        // a link left dangling (ENOENT) opens nothing anyway
                        if (port != portName && mount("/dev/null", port, null, (IntPtr)0x1000, IntPtr.Zero) != 0 && Marshal.GetLastWin32Error() != 2)
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // each port gets 100 ms to answer; a busy machine may need another scan, as CommInterface makes,
                    // and then the answer to the scan that gave up comes late: it is taken out of the way
                    for (int i = 0; i < 3 && !device.DeviceConnected; i++)
                    {
                        device.ScanForDevice();
                        while (i > 0 && device.ReceivePacket(500, out _) == CommResult.Success) { }
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            scan.Start();
            scan.Join();
            Assert.Null(error);
        }

        [Fact]
        public void SerialDeviceFindsTheUnitAndExchangesSlimFrames()
        {
            using (SerialUnit unit = new SerialUnit())
            {
                // 128000, the default, is no rate a pseudo-terminal takes
                SerialDevice device = new SerialDevice(new TalmeLor.SlimSTXProtocol()) { BaudRate = 115200, Identifier = SerialUnit.Version };
                int found = 0;
                device.DeviceFound += (s, e) => found++;
                ScanForOnly(device, unit.PortName);
                Assert.True(device.DeviceConnected);
                Assert.Equal(1, found);

                byte[] command = { 0x4D, 0x45, 0x51, 0x51, 2, 3, 4, 0 };
                Assert.Equal(CommResult.Success, device.SendCommand(command, 2000, out byte[] reply));
                Assert.Equal(command, reply);

                for (int i = 0; i < 3; i++)
                    unit.Send(new byte[] { 0x50, (byte)i });
                Assert.Equal(CommResult.Success, device.ReceivePackets(3, 2000, out List<byte[]> packets));
                Assert.Equal(new[] { 0, 1, 2 }, packets.Select(p => (int)p[1]));

                unit.CorruptChecksum = true;
                Assert.Equal(CommResult.BadChecksum, device.SendCommand(command, 1000, out reply));
                // a version reply with a bad checksum (or none within the scan's 100 ms) is no version
                Assert.NotEqual(CommResult.Success, device.GetFirmwareVersion(out string version));
                Assert.Equal("", version);
                // and with the unit gone, a command fails
                unit.Dispose();
                Assert.Equal(CommResult.Failed, device.SendCommand(command, 100, out reply));
                device.Close();
                Assert.False(device.DeviceConnected);
            }
        }

        [Fact]
        public void MarineLibProtocolsGetTheUnitsReply()
        {
            using (SerialUnit unit = new SerialUnit(1))
            using (SerialPort port = new SerialPort(unit.PortName, 115200))
            {
                port.Open();
                using (STXProtocol stx = new STXProtocol(port))
                {
                    // the frame without waiting for its ACK, then the ACK on its own
                    byte[] message = { 0x41, 4, 3, 0x42 };
                    Assert.True(stx.SendMessageNoResponse(message, 1, false));
                    Assert.True(stx.WaitForByte(6, 2000));
                    // the 04 goes doubled, and 04 03 in the payload does not end the frame
                    Assert.Equal(message, stx.SendMessage(message, 1, 1000));
                    // no unit 9 answers: no ACK on any try
                    Assert.Null(stx.SendMessage(message, 9, 1000));
                }
            }
            using (SerialUnit unit = new SerialUnit())
            using (SerialPort port = new SerialPort(unit.PortName, 115200))
            {
                port.Open();
                using (MarineLib.Serial.SlimSTXProtocol slim = new MarineLib.Serial.SlimSTXProtocol(port))
                {
                    // slim frames double no 04: a 04 04 in the payload counts twice in the checksum
                    byte[] message = { 0x41, 4, 4, 3 };
                    Assert.Equal(message, slim.SendMessage(message, 1000));
                }
            }
        }

        // MarineLib's framing is protected; these reach it.
        class AddressedFrames : STXProtocol
        {
            public AddressedFrames() : base(new SerialPort()) { }
            public byte[] Wrap(byte[] message, byte unit) { return WrapProtocol(message, unit); }
            public byte[] Strip(byte[] frame) { return StripProtocol(frame); }
            public bool Check(byte[] frame) { return ChecksumCorrect(frame); }
        }

        class SlimFrames : MarineLib.Serial.SlimSTXProtocol
        {
            public SlimFrames() : base(new SerialPort()) { }
            public byte[] Wrap(byte[] message) { return WrapProtocol(message); }
            public byte[] Strip(byte[] frame) { return StripProtocol(frame); }
            public bool Check(byte[] frame) { return ChecksumCorrect(frame); }
        }

        [Fact]
        public void FramesStripToTheirPayloadAndABadChecksumIsRejected()
        {
            // longer than one length byte holds, with STX, ETX, EOT and an odd count of 04 04 pairs inside
            byte[] payload = Enumerable.Range(0, 290).Select(i => (byte)(i % 10 / 2)).ToArray();
            using (TalmeLor.SlimSTXProtocol talmeLor = new TalmeLor.SlimSTXProtocol())
            using (AddressedFrames addressed = new AddressedFrames())
            using (SlimFrames slim = new SlimFrames())
            {
                byte[] slimFrame = talmeLor.WrapProtocol(payload);
                byte[] addressedFrame = addressed.Wrap(payload, 4);
                Assert.Equal(slimFrame, slim.Wrap(payload));
                Assert.Equal(payload, talmeLor.StripProtocol(slimFrame, 0));
                Assert.Equal(payload, slim.Strip(slimFrame));
                Assert.Equal(payload, addressed.Strip(addressedFrame));
                Assert.True(talmeLor.ChecksumCorrect(slimFrame));
                Assert.True(slim.Check(slimFrame));
                Assert.True(addressed.Check(addressedFrame));

                slimFrame[slimFrame.Length - 1] ^= 0xFF;
                addressedFrame[addressedFrame.Length - 1] ^= 0xFF;
                Assert.False(talmeLor.ChecksumCorrect(slimFrame));
                Assert.False(slim.Check(slimFrame));
                Assert.False(addressed.Check(addressedFrame));
            }
        }
    }
}
