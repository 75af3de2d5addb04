/*
 * Tests UDPDevice against a fake unit that a background thread runs on a loopback socket bound to
 * port 12345. The first test scans with a wrong and then a right identifier, reads the firmware
 * version, checks an echoed command reply, and checks that a 100-datagram burst arrives whole and
 * in order before closing. The second test has no unit listening and expects a timeout and no
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TalmeLor;
using Xunit;

namespace Tests
{
    // The unit's port 12345 is fixed, so these tests run alone.
    [CollectionDefinition("UDP port 12345", DisableParallelization = true)]
    public class UdpPortCollection { }

    [Collection("UDP port 12345")]
    public class UDPDeviceTests
    {
        // A unit on 127.0.0.1:12345: MESV gets a version, MEQQ gets "QQ" and its byte 4 back,
        // MEST a burst of 100 1012-byte datagrams numbered in byte 2.
        static void RunPeer(UdpClient peer)
        {
            // The loop ends only when Receive throws, which happens once the test's using block
            // disposes the peer socket.
            try
            {
                while (true)
                {
                    // Any:0 lets Receive fill in the sender, so each reply goes back to whatever
                    // port the device sent from.
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    byte[] command = peer.Receive(ref host);
                    string op = Encoding.ASCII.GetString(command, 2, 2);
                    if (op == "SV")
                        peer.Send(Encoding.ASCII.GetBytes("VGQ 1.05\u0001\u002C"), 10, host);
                    else if (op == "QQ")
                        peer.Send(new byte[] { 0x51, 0x51, command[4] }, 3, host);
                    else if (op == "ST")
                        for (int i = 0; i < 100; i++)
                        {
                            byte[] packet = new byte[1012];
                            // Byte 2 carries the sequence number 0 to 99, which always fits in a
                            // byte.
                            packet[2] = (byte)i;
                            peer.Send(packet, packet.Length, host);
                        }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        [Fact]
        public void FindsUnitAnswersCommandAndReceivesBurstInOrder()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12345)))
            {
                // A background thread cannot keep the test process alive while it is blocked in
                // Receive.
                new Thread(() => RunPeer(peer)) { IsBackground = true }.Start();
                UDPDevice device = new UDPDevice(IPAddress.Loopback);
                int found = 0;
                // Counting events shows that only a successful scan raises DeviceFound.
                device.DeviceFound += (s, e) => found++;

                // A version without the identifier is not the unit
                device.Identifier = "XX";
                device.ScanForDevice();
                Assert.False(device.DeviceConnected);

                device.Identifier = "GQ";
                device.ScanForDevice();
                Assert.True(device.DeviceConnected);
                // One event means the earlier scan with "XX" raised none.
                Assert.Equal(1, found);

                Assert.Equal(CommResult.Success, device.GetFirmwareVersion(out string version));
                Assert.Equal("GQ 1.05", version);

                // Byte 4 of this MEQQ command is 7, so the peer's reply must end in 7.
                Assert.Equal(CommResult.Success, device.SendCommand(new byte[] { 0x4D, 0x45, 0x51, 0x51, 7, 0, 0, 0 }, 2000, out byte[] reply));
                Assert.Equal(new byte[] { 0x51, 0x51, 7 }, reply);

                // The burst is requested without awaiting a reply, so ReceivePackets must collect
                // all 100 datagrams within 10000 ms.
                device.SendOverrideCommand(new byte[] { 0x4D, 0x45, 0x53, 0x54, 0, 0, 0, 0 });
                Assert.Equal(CommResult.Success, device.ReceivePackets(100, 10000, out List<byte[]> burst));
                for (int i = 0; i < 100; i++)
                {
                    Assert.Equal(1012, burst[i].Length);
                    Assert.Equal(i, burst[i][2]);
                }

                device.Close();
                Assert.False(device.DeviceConnected);
            }
        }

        [Fact]
        public void NoUnitFailsAfterTimeout()
        {
            UDPDevice device = new UDPDevice(IPAddress.Loopback);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(CommResult.Timeout, device.GetFirmwareVersion(out string version));
            // The lower bound of 90 ms shows that the call waited before reporting a timeout
            // rather than failing at once.
            Assert.InRange(watch.ElapsedMilliseconds, 90, 10000);
            // On a timeout, the version comes back empty rather than null.
            Assert.Equal("", version);
            device.ScanForDevice();
            Assert.False(device.DeviceConnected);
            device.Close();
        }
    }
}
