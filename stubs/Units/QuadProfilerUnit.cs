// Quad profiler stand-in unit: a plain replacement for the four-channel quad profiler head ("GQ"
// firmware) that these machines lack, written from the commands QuadProfilerDevice_v3945.cs sends.
// Each UDP datagram to port 12345 is one "ME" command; Handle answers it with the acknowledgement
// and the datagrams the command starts, all computed from the settings the unit was sent.
//   mono stubs/Units/bin/Debug/net48/Units.exe quad [address, default 127.0.0.1]
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Units
{
    public class QuadProfilerUnit : IDisposable
    {
        public const int Port = 12345;

        // Seven characters of version text, and the serial number
        public string Version { get; set; } = "GQ 3945";
        public ushort Serial { get; set; } = 1001;

        // Water temperature (degrees C), pitch and roll (degrees) reported by each transmit
        public int WaterTemperature { get; set; } = 12;
        public double Pitch { get; set; } = 2.5;
        public double Roll { get; set; } = -1.25;

        // Distance in metres from the head to the wall that echoes
        public double WallRange { get; set; } = 1.0;

        // Settings as the last commands left them
        int txPower;
        int angleCode = 3;
        int maxGain = 40;
        int[] shading = new int[48];
        int range = 2, cells = 1000, vos = 1500;
        int rangeCells, actualRange;
        int[][] fir = new int[4][];
        int powerFlags;
        int rotateMode, rotateSpeed;

        UdpClient udp;
        bool disposed;

        // A unit without a transport: commands reach it through Handle
        public QuadProfilerUnit()
        {
            for (int i = 0; i < shading.Length; i++)
                shading[i] = 2047;
            SetRange();
        }

        // A unit answering on address:12345
        public QuadProfilerUnit(IPAddress address) : this()
        {
            udp = new UdpClient(new IPEndPoint(address, Port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (!disposed)
            {
                try
                {
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    byte[] command = udp.Receive(ref host);
                    foreach (byte[] datagram in Handle(command))
                        udp.Send(datagram, datagram.Length, host);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Answers one command: the acknowledgement first, then any data it streams. A command the
        /// unit does not know, or one too short for its fields, gets nothing.
        /// </summary>
        public byte[][] Handle(byte[] command)
        {
            if (command.Length < 8 || command[0] != 'M' || command[1] != 'E')
                return new byte[0][];
            try
            {
                if (command[2] == 0x05)
                    return LoadFir(command);
                switch (Encoding.ASCII.GetString(command, 2, 2))
                {
                    case "SV":
                        byte[] version = new byte[10];
                        version[0] = (byte)'V';
                        Encoding.ASCII.GetBytes(Version.PadRight(7).Substring(0, 7), 0, 7, version, 1);
                        Put16(version, 8, Serial);
                        return new[] { version };
                    case "SR":
                        // Die temperature rises with the transmit power; the core voltages are nominal
                        byte[] status = Ack("SR");
                        Put16(status, 2, (int)Math.Round((35 + txPower / 10.0 + 273.15) * 4096 / 503.975) << 4);
                        Put16(status, 4, (int)Math.Round(0.95 / 3 * 4096) << 4);
                        Put16(status, 6, (int)Math.Round(1.8 / 3 * 4096) << 4);
                        return new[] { status };
                    case "MR":
                        return new[] { Ack("MR") };
                    case "TP":
                        txPower = Math.Min((int)command[10], 100);
                        return new[] { Ack("TP") };
                    case "RA":
                        angleCode = command[10] & 3;
                        return new[] { Ack("RA") };
                    case "RS":
                        for (int i = 0; i < 48; i++)
                            shading[i] = Get16(command, i * 4 + 12);
                        return new[] { Ack("RS") };
                    case "RG":
                        maxGain = Math.Min((int)command[11], 80);
                        return new[] { Ack("RG") };
                    case "RO":
                        range = command[10];
                        cells = ((command[11] & 3) << 8) | command[12];
                        vos = ((command[13] & 7) << 8) | command[14];
                        SetRange();
                        byte[] options = Ack("RO");
                        Put16(options, 2, actualRange);
                        Put16(options, 4, rangeCells);
                        return new[] { options };
                    case "TT":
                        return command.Length >= 20 ? TransmitTest(command) : Transmit();
                    case "QQ":
                        powerFlags = command[10] & 3;
                        byte[] power = Ack("QQ");
                        power[2] = (byte)powerFlags;
                        return new[] { power };
                    case "AD":
                        return AdcSamples();
                    case "WO":
                        rotateMode = command[10];
                        rotateSpeed = command[11];
                        return new[] { Ack("WO") };
                }
            }
            catch (IndexOutOfRangeException) { }
            return new byte[0][];
        }

        // Range cells and range the MPU uses for the requested range, cell count and speed of sound
        void SetRange()
        {
            range = Math.Min(Math.Max(range, 2), 100);
            cells = Math.Min(Math.Max(cells, 100), 1023);
            vos = Math.Min(Math.Max(vos, 1375), 1625);
            double cellPeriod = Math.Round(Math.Round(131072.0 / cells) * range * Math.Round(6.5536e6 / vos) / 262144.0);
            double sampleTime = Math.Min(Math.Max(cellPeriod, 10), 512) * 2 * 60.0 / 196608000;
            rangeCells = (int)Math.Round(range * 2.0 / vos / sampleTime);
            actualRange = (int)Math.Round(rangeCells * sampleTime * vos / 2.0);
        }

        byte[][] LoadFir(byte[] command)
        {
            int channel = command[5];
            if (channel > 3 || command.Length < 522)
                return new byte[0][];
            fir[channel] = new int[128];
            int sum = 0;
            for (int i = 0; i < 128; i++)
            {
                // 16-bit codes sent as 32-bit little-endian values
                fir[channel][i] = (short)(command[i * 4 + 10] | (command[i * 4 + 11] << 8));
                sum += fir[channel][i];
            }
            byte[] ack = new byte[] { 0x05, 0x00, (byte)channel, command[9], 0, 0, 0, 0 };
            Put16(ack, 4, sum >> 16);
            Put16(ack, 6, sum);
            return new[] { ack };
        }

        // "TT" with time, temperature, pitch and roll, then the echoes: with the rotator in a moving
        // mode 100 cells of 1000 sectors around the head, otherwise the MPU's range cells of 192
        // sectors across the receive angle, four cells a datagram
        byte[][] Transmit()
        {
            DateTime now = DateTime.Now;
            byte[] reply = new byte[16];
            reply[0] = (byte)'T';
            reply[1] = (byte)'T';
            PutTime(reply, 3, now);
            reply[9] = (byte)WaterTemperature;
            Put16(reply, 10, (int)Math.Round(Pitch / 180 * 16384));
            Put16(reply, 12, (int)Math.Round(Roll / 180 * 16384));

            int amplitude = Math.Min(255, (txPower + maxGain) * 2);
            byte[][] datagrams;
            if (rotateMode != 0)
            {
                datagrams = new byte[101][];
                int countsPerSecond = 1023 / (rotateSpeed + 1);
                for (int cell = 0; cell < 100; cell++)
                {
                    byte[] packet = new byte[1012];
                    packet[2] = (byte)cell;
                    Put16(packet, 3, cell);
                    packet[5] = (byte)(countsPerSecond >> 2);
                    packet[6] = (byte)((countsPerSecond & 3) << 6);
                    packet[7] = Bcd(now.Hour);
                    packet[8] = Bcd(now.Minute);
                    packet[9] = Bcd(now.Second);
                    packet[10] = Bcd(now.Millisecond / 10);
                    packet[11] = (byte)(now.Millisecond % 10 << 4);
                    for (int sector = 0; sector < 1000; sector++)
                        packet[12 + sector] = Echo(cell, 100, WallRange, amplitude);
                    datagrams[cell + 1] = packet;
                }
            }
            else
            {
                double halfAngle = (angleCode == 3 ? 120 : 30 * (angleCode + 1)) / 2.0 * Math.PI / 180;
                datagrams = new byte[(rangeCells + 3) / 4 + 1][];
                for (int p = 1; p < datagrams.Length; p++)
                {
                    byte[] packet = new byte[778];
                    Put16(packet, 0, p - 1);
                    for (int block = 0; block < 4; block++)
                    {
                        int cell = (p - 1) * 4 + block;
                        int offset = 2 + block * 194;
                        Put16(packet, offset, cell);
                        for (int sector = 0; sector < 192; sector++)
                        {
                            // A flat wall across the beam, and the receiver's shading on each sector
                            double angle = (sector + 0.5) / 192 * 2 * halfAngle - halfAngle;
                            packet[offset + 2 + sector] = Echo(cell, rangeCells, WallRange / Math.Cos(angle), amplitude * shading[sector / 4] / 2047);
                        }
                    }
                    datagrams[p] = packet;
                }
            }
            datagrams[0] = reply;
            return datagrams;
        }

        // Echo of a cell: the amplitude in the cell that holds the wall, nothing elsewhere
        byte Echo(int cell, int cellCount, double wall, int amplitude)
        {
            return (byte)((int)(wall * cellCount / actualRange) == cell ? amplitude : 0);
        }

        // "TT", then ten datagrams of 100 cells, where each selected channel shows its pulse as a
        // band that fades over as many cells as the channel's pulse constant
        byte[][] TransmitTest(byte[] command)
        {
            byte[][] datagrams = new byte[11][];
            datagrams[0] = new byte[16];
            datagrams[0][0] = (byte)'T';
            datagrams[0][1] = (byte)'T';
            PutTime(datagrams[0], 3, DateTime.Now);
            for (int p = 0; p < 10; p++)
            {
                byte[] packet = new byte[602];
                Put16(packet, 0, p);
                Put16(packet, 2, p * 100);
                for (int i = 0; i < 100; i++)
                {
                    int cell = p * 100 + i;
                    for (int channel = 0; channel < 4; channel++)
                    {
                        int pulse = Get16(command, 10 + channel * 2);
                        if ((command[18] & (1 << channel)) != 0 && cell < pulse)
                            packet[4 + i * 6 + channel] = (byte)(255 * (pulse - cell) / pulse);
                    }
                }
                datagrams[p + 1] = packet;
            }
            return datagrams;
        }

        // Acknowledgement, then 512 samples a channel: a tone of 18 to 21 cycles (the four FIR
        // bands) whose size follows the transmit power
        byte[][] AdcSamples()
        {
            byte[][] datagrams = new byte[5][];
            datagrams[0] = Ack("AD");
            for (int channel = 0; channel < 4; channel++)
            {
                byte[] packet = new byte[1026];
                Put16(packet, 0, channel);
                for (int j = 0; j < 512; j++)
                    Put16(packet, 2 + j * 2, 32768 + (int)Math.Round(300 * txPower * Math.Sin(2 * Math.PI * (18 + channel) * j / 512)));
                datagrams[channel + 1] = packet;
            }
            return datagrams;
        }

        static byte[] Ack(string opcode)
        {
            byte[] ack = new byte[8];
            ack[0] = (byte)opcode[0];
            ack[1] = (byte)opcode[1];
            return ack;
        }

        // Hours, minutes, seconds, then four decimal places of a second, as BCD digits
        static void PutTime(byte[] buffer, int offset, DateTime time)
        {
            buffer[offset] = Bcd(time.Hour);
            buffer[offset + 1] = Bcd(time.Minute);
            buffer[offset + 2] = Bcd(time.Second);
            buffer[offset + 3] = Bcd(time.Millisecond / 10);
            buffer[offset + 4] = Bcd(time.Millisecond % 10 * 10);
        }

        static byte Bcd(int value)
        {
            return (byte)((value / 10 << 4) | (value % 10));
        }

        static void Put16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        static int Get16(byte[] buffer, int offset)
        {
            return (buffer[offset] << 8) | buffer[offset + 1];
        }

        public void Dispose()
        {
            disposed = true;
            if (udp != null)
                udp.Close();
        }
    }
}
