using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using SharpPcap;
using SharpPcap.LibPcap;
using TalmeLor;
using Xunit;

namespace Tests
{
    // The raw Ethernet link (MEEthernetDevice, EthernetProtocolDevice) against the raw-Ethernet unit in
    // the namespaces stubs/netns.sh makes (as root), and the frames it takes from a capture.
    public class EthernetLinkTests
    {
        static readonly byte[] host = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x00 };
        static readonly byte[] unit = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x01 };
        static readonly byte[] other = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x02 };

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Program.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        // CommInterface over MEEthernetDevice scans every capture device of the host namespace
        // (lo, any, netfilter and D-Bus devices that cannot be used, the veth pair), finds the unit
        // and reads its firmware version
        [Fact]
        public void FindsUnitOverRawEthernet()
        {
            string root = FindRoot();
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "stubs/netns.sh"),
                "mono " + Path.Combine(root, "examples/TalmeLorExample/bin/Debug/net48/TalmeLorExample.exe") + " ether")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            info.EnvironmentVariables["UNIT"] = "mono " + Path.Combine(root, "stubs/Units/bin/Debug/net48/Units.exe") + " ether unit0";
            info.EnvironmentVariables["UNIT_PORT"] = "";
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Contains("firmware version GQ 3945", output);
                Assert.Equal(0, p.ExitCode);
            }
        }

        static byte[] Frame(byte[] destination, byte[] source, int length, int size)
        {
            byte[] frame = new byte[size];
            destination.CopyTo(frame, 0);
            source.CopyTo(frame, 6);
            frame[12] = (byte)(length >> 8);
            frame[13] = (byte)length;
            for (int i = 14; i < size; i++)
                frame[i] = (byte)i;
            return frame;
        }

        // Frames from the unit to the host give the bytes after the device header, as many as the
        // length field says (a padded frame too); a frame from or to another MAC, or with a length
        // field beyond the frame or short of the header, is ignored. Fewer packets than expected time out.
        [Fact]
        public void TakesOnlyUnitFramesByLengthField()
        {
            string file = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                // pcap file header: version 2.4, snap length 65535, Ethernet
                writer.Write(0xA1B2C3D4);
                writer.Write((ushort)2);
                writer.Write((ushort)4);
                writer.Write(0L);
                writer.Write(65535);
                writer.Write(1);
                foreach (byte[] frame in new[] { Frame(host, unit, 9, 60), Frame(host, other, 9, 60), Frame(other, unit, 9, 60),
                    Frame(host, unit, 47, 60), Frame(host, unit, 5, 60), Frame(host, unit, 7, 21) })
                {
                    writer.Write(0L);
                    writer.Write(frame.Length);
                    writer.Write(frame.Length);
                    writer.Write(frame);
                }
            }

            Type type = typeof(MEEthernetDevice).Assembly.GetType("TalmeLor.EthernetProtocolDevice");
            object link = Activator.CreateInstance(type, new object[] { null });
            CaptureFileReaderDevice capture = new CaptureFileReaderDevice(file);
            capture.OnPacketArrival += (PacketArrivalEventHandler)Delegate.CreateDelegate(typeof(PacketArrivalEventHandler), link,
                type.GetMethod("device_OnPacketArrival", BindingFlags.Instance | BindingFlags.NonPublic));
            capture.Open();
            capture.Capture();
            capture.Close();
            File.Delete(file);

            object[] args = { 3, 200, null };
            Assert.Equal(CommResult.Timeout, type.GetMethod("ReceivePackets").Invoke(link, args));
            List<byte[]> packets = (List<byte[]>)args[2];
            Assert.Equal(2, packets.Count);
            Assert.Equal(new byte[] { 20, 21, 22 }, packets[0]);
            Assert.Equal(new byte[] { 20 }, packets[1]);
            // and with none left, a packet times out
            Assert.Equal(CommResult.Timeout, type.GetMethod("ReceivePacket").Invoke(link, new object[] { 100, null }));
        }

        [DllImport("libc", SetLastError = true)]
        static extern int unshare(int flags);

        // On the loopback device of a network namespace of its own (CLONE_NEWNET, one thread's), against a
        // unit that answers the version command with 3 bytes only: that is an invalid response, a command
        // without a reply times out, one on the device taken down fails, and Dispose without Close stops the capture
        [Fact]
        public void ShortVersionNoReplyAndDisposeOnLoopback()
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    Assert.Equal(0, unshare(0x40000000));
                    Process.Start("ip", "link set lo up").WaitForExit();
                    LibPcapLiveDevice lo = LibPcapLiveDeviceList.New().First(d => d.Name == "lo"), unitLo = LibPcapLiveDeviceList.New().First(d => d.Name == "lo");
                    unitLo.OnPacketArrival += (s, e) =>
                    {
                        byte[] frame = e.GetPacket().Data;
                        if (frame[5] == unit[5] && frame[16] == 0x53)
                            unitLo.SendPacket(Frame(host, unit, 9, 60));
                    };
                    unitLo.Open(DeviceModes.MaxResponsiveness, 1);
                    unitLo.StartCapture();

                    Type type = typeof(MEEthernetDevice).Assembly.GetType("TalmeLor.EthernetProtocolDevice");
                    IDisposable link = (IDisposable)Activator.CreateInstance(type, lo);
                    type.GetMethod("Open").Invoke(link, null);
                    // the first reply of a new capture may come later than the 100 ms the version command waits
                    Assert.Equal(CommResult.Success, type.GetMethod("SendCommand").Invoke(link, new object[] { new byte[] { 0x4D, 0x45, 0x53, 0x56, 0, 0, 0, 0 }, 5000, null }));
                    Assert.Equal(CommResult.InvalidResponse, type.GetMethod("GetFirmwareVersion").Invoke(link, new object[] { null }));
                    object[] command = { new byte[] { 0x4D, 0x45, 0x51, 0x51, 0, 0, 0, 0 }, 200, null };
                    Assert.Equal(CommResult.Timeout, type.GetMethod("SendCommand").Invoke(link, command));
                    Process.Start("ip", "link set lo down").WaitForExit();
                    Assert.Equal(CommResult.Failed, type.GetMethod("SendCommand").Invoke(link, command));
                    link.Dispose();
                    Assert.False(lo.Started);
                    unitLo.StopCapture();
                    unitLo.Close();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            thread.Join();
            Assert.Null(error);
        }
    }
}
