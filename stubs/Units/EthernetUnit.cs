// Raw-Ethernet stand-in unit: a plain replacement for a unit on a raw Ethernet link, written from the
// frames EthernetProtocolDevice (004) sends and reads. It captures on one interface the frames from the
// host (00-50-C2-AE-40-00) to the unit (00-50-C2-AE-40-01), each a 2-byte big-endian length and one "ME"
// command; the quad unit's Handle answers the command (the legacy version command 4D 45 0F 00 as MESV),
// and each reply or streamed datagram goes back in a frame to the host: the length of what follows it,
// a 6-byte device header, the datagram.
//   mono stubs/Units/bin/Debug/net48/Units.exe ether <interface>     (as root, e.g. unit0 of stubs/netns.sh)
using System;
using System.Linq;
using SharpPcap;
using SharpPcap.LibPcap;

namespace Units
{
    public class EthernetUnit : IDisposable
    {
        static readonly byte[] hostMac = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x00 };
        static readonly byte[] unitMac = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x01 };
        const int headerLength = 6;

        QuadProfilerUnit quad = new QuadProfilerUnit();
        LibPcapLiveDevice device;

        public EthernetUnit(string interfaceName)
        {
            device = LibPcapLiveDeviceList.Instance.First(d => d.Name == interfaceName);
            device.OnPacketArrival += PacketArrived;
            device.Open(new DeviceConfiguration { Mode = DeviceModes.Promiscuous | DeviceModes.MaxResponsiveness, ReadTimeout = 1 });
            device.StartCapture();
        }

        void PacketArrived(object sender, PacketCapture e)
        {
            byte[] frame = e.GetPacket().Data;
            if (frame.Length < 14 || !frame.Take(6).SequenceEqual(unitMac) || !frame.Skip(6).Take(6).SequenceEqual(hostMac))
                return;
            int length = (frame[12] << 8) | frame[13];
            if (length > frame.Length - 14)
                return;
            byte[] command = frame.Skip(14).Take(length).ToArray();
            if (command.Length >= 4 && command[2] == 0x0F && command[3] == 0)
            {
                command[2] = (byte)'S';
                command[3] = (byte)'V';
            }

            foreach (byte[] datagram in quad.Handle(command))
            {
                byte[] reply = new byte[14 + headerLength + datagram.Length];
                Buffer.BlockCopy(hostMac, 0, reply, 0, 6);
                Buffer.BlockCopy(unitMac, 0, reply, 6, 6);
                reply[12] = (byte)((headerLength + datagram.Length) >> 8);
                reply[13] = (byte)(headerLength + datagram.Length);
                Buffer.BlockCopy(datagram, 0, reply, 14 + headerLength, datagram.Length);
                device.SendPacket(reply);
            }
        }

        public void Dispose()
        {
            device.StopCapture();
            device.Close();
        }
    }
}
