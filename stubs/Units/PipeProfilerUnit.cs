// Pipe profiler stand-in unit: a plain replacement for the networked pipe profiler (an Ethernet
// interface with a 1512 scanning head on a 400-position motor), written from the calls that
// ProfilerLib/src/PipeProfiler makes to it. UDP 30303 answers discovery ("D") and takes a static
// IP ("Set1512IP<serial> <ip>\0"); UDP 12345 answers the head's commands. The head sits in a water
// filled pipe slightly off its axis, so each ping's echo is worked out from the settings it was sent
// (samples, sample period, oversampling, transmit power) and the angle of the motor.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Units
{
    public class PipeProfilerUnit : IDisposable
    {
        public const double SpeedOfSound = 1500;

        public ushort SerialNumber { get; }
        /// <summary>
        /// Set by Set1512IP; 0.0.0.0 means none, and discovery then reports the address it listens on.
        /// </summary>
        public IPAddress StaticIP { get; private set; } = IPAddress.Any;

        // The pipe and the head's state, read by the sensor and ping replies.
        public double PipeRadius { get; set; } = 0.4;
        public double HeadOffset { get; set; } = 0.05;
        public double PitchDegrees { get; set; } = 5;
        public double RollDegrees { get; set; } = -3;
        public double Temperature { get; set; } = 21.5;
        public double SupplyVoltage { get; set; } = 24;
        public int CableCount { get; set; } = 1234;
        /// <summary>
        /// Motor positions the transducer trails the motor by when it turns anticlockwise, which
        /// ProfilerConsole's -x compensates.
        /// </summary>
        public int Backlash { get; set; }
        /// <summary>
        /// The next sweep leaves out one ping, as a datagram lost on the way.
        /// </summary>
        public bool LoseNextPing { get; set; }

        // Command bytes: arcs 0x30-0x39, centres 0x22-0x2E, steps 0x3A-0x3E, repeat rates 0x4B-0x54 and
        // 0x7B-0x7E, pulse widths 0x45-0x4A; the values are degrees, motor positions and milliseconds.
        private static readonly double[] arcDegrees = { 30, 60, 90, 120, 150, 180, 210, 240, 270, 360 };
        private static readonly double[] centreDegrees = { 30, 60, 90, 120, 150, 180, 210, 240, 270, 0, 300, 0, 330 };
        private static readonly int[] stepPositions = { 1, 2, 3, 0, 4 };
        private static readonly double[] repeatMs = { 0.2, 0.5, 1, 1.5, 2, 3, 4, 5, 7, 10 };
        private static readonly double[] slowRepeatMs = { 13.3, 18, 26.7, 36 };

        private readonly UdpClient discovery;
        private readonly UdpClient commands;
        private readonly IPAddress boundAddress;

        private int position = 0;
        private int samples = 200;
        private int sampleRate = 200;
        private int oversamples = 1;
        private int txPower = 4;
        private int step = 1;
        private double arc = 360;
        private double centre = 180;
        private double repeatPeriodMs = 7;

        public PipeProfilerUnit(IPAddress address, ushort serialNumber)
        {
            SerialNumber = serialNumber;
            boundAddress = address;
            discovery = new UdpClient(new IPEndPoint(address, 30303));
            commands = new UdpClient(new IPEndPoint(address, 12345));
            new Thread(() => Serve(discovery, Discover)) { IsBackground = true }.Start();
            new Thread(() => Serve(commands, Command)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            discovery.Close();
            commands.Close();
        }

        internal static void Serve(UdpClient client, Action<byte[], IPEndPoint> handle)
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] message = client.Receive(ref sender);
                    if (message.Length > 0)
                        handle(message, sender);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        #region Discovery

        private void Discover(byte[] message, IPEndPoint sender)
        {
            string text = Encoding.ASCII.GetString(message);
            if (text == "D")
            {
                string reply = "ETHERNET 1512 " + SerialNumber + "\rFIRMWARE VERSION v01.20.030\r" +
                    "MAC ADDRESS 02-00-00-00-" + (SerialNumber >> 8).ToString("X2") + "-" + (SerialNumber & 0xFF).ToString("X2") +
                    "\rIP ADDRESS " + OwnAddress(sender) + "\rSTATIC IP " + StaticIP + "\rCOMMAND PORT 12345\r";
                discovery.Send(Encoding.ASCII.GetBytes(reply), reply.Length, sender);
            }
            else if (text.StartsWith("Set1512IP"))
            {
                string[] words = text.Substring(9).TrimEnd('\0').Split(' ');
                IPAddress ip;
                if (words.Length == 2 && words[0] == SerialNumber.ToString() && IPAddress.TryParse(words[1], out ip))
                    StaticIP = ip;
            }
        }

        /// <summary>
        /// The static IP when one is set, else the address this unit is reached on from the sender.
        /// </summary>
        private IPAddress OwnAddress(IPEndPoint sender)
        {
            if (!StaticIP.Equals(IPAddress.Any))
                return StaticIP;
            if (!boundAddress.Equals(IPAddress.Any))
                return boundAddress;

            using (Socket route = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                route.Connect(sender);
                return ((IPEndPoint)route.LocalEndPoint).Address;
            }
        }

        #endregion // Discovery

        #region Commands

        private void Command(byte[] c, IPEndPoint sender)
        {
            byte op = c[0];
            bool echo = true;

            if (op == 0x0D)
            {
                Reply(sender, "PipeProf ETH v01.20.030\r" + SerialNumber + "\rProfiler 1512 v3.0 x64 Ok\r");
                return;
            }
            else if (op == 0x44)
            {
                Reply(sender, SensorPacket());
                return;
            }
            else if (op == 0x40 && c.Length == 2 && c[1] == 0x30)
            {
                Reply(sender, "@" + CableCount.ToString().PadLeft(11) + "\r");
                return;
            }
            else if (op == 0x42 || op == 0x43)
            {
                position = Math.Max(0, Math.Min(400, position + (op == 0x42 ? 1 : -1)));
                Reply(sender, new byte[] { op, (byte)(position == 0 || position == 400 ? '!' : '\r') });
                return;
            }
            else if (op == 0x41)
            {
                Reply(sender, new byte[] { op });
                Reply(sender, Ping(position));
                return;
            }
            else if (op == 0x57)
            {
                Sweep(sender);
                return;
            }
            else if (op == 0x55)
                position = 0;
            else if (op >= 0x30 && op <= 0x39)
                arc = arcDegrees[op - 0x30];
            else if (op >= 0x22 && op <= 0x2E && centreDegrees[op - 0x22] > 0)
                centre = centreDegrees[op - 0x22];
            else if (op >= 0x3A && op <= 0x3E && stepPositions[op - 0x3A] > 0)
                step = stepPositions[op - 0x3A];
            else if (op >= 0x4B && op <= 0x54)
                repeatPeriodMs = repeatMs[op - 0x4B];
            else if (op >= 0x7B && op <= 0x7E)
                repeatPeriodMs = slowRepeatMs[op - 0x7B];
            else if (op == 0x59 && c.Length == 3)
                samples = c[1] << 8 | c[2];
            else if (op == 0x56 && c.Length == 3)
                sampleRate = c[1] << 8 | c[2];
            else if (op == 0x58 && c.Length == 2)
                oversamples = c[1];
            else if (op == 0x5D && c.Length == 2)
                txPower = c[1];
            else
                echo = op >= 0x45 && op <= 0x4A; // pulse width: the echo is all it changes here

            if (echo)
                Reply(sender, new byte[] { op, (byte)'\r' });
        }

        private void Reply(IPEndPoint sender, string reply)
        {
            Reply(sender, Encoding.ASCII.GetBytes(reply));
        }

        private void Reply(IPEndPoint sender, byte[] reply)
        {
            commands.Send(reply, reply.Length, sender);
        }

        /// <summary>
        /// 47 bytes: the command byte, then tags with three hex digits each at 1, 5, 9 ... 33: motor
        /// position, accelerometer x, y (the 1512's y axis points the other way), temperature in
        /// tenths of a degree, bearing, depth, accelerometer z, an unused slot, supply voltage in
        /// hundredths of a volt. The accelerometer gives 1024 counts a g.
        /// </summary>
        private string SensorPacket()
        {
            double x = Math.Sin(PitchDegrees * Math.PI / 180);
            double y = Math.Sin(RollDegrees * Math.PI / 180);
            double z = Math.Sqrt(1 - x * x - y * y);

            return "D" + Field('m', position) + Field('p', Counts(x)) + Field('r', Counts(-y)) +
                Field('t', (int)Math.Round(Temperature * 10)) + Field('g', 0) + Field('h', 0) + Field('i', Counts(z)) +
                "    " + Field('v', (int)Math.Round(SupplyVoltage * 100)) + "         \r";
        }

        private static int Counts(double g)
        {
            return (int)Math.Round(g * 1024);
        }

        private static string Field(char tag, int value)
        {
            return tag + (value & 0xFFF).ToString("X3");
        }

        #endregion // Commands

        #region Pings

        /// <summary>
        /// One ping at a motor position (0.9° each): the transducer's ring-down in the first 3 cm,
        /// a low floor, and the pipe wall at the sample its distance falls on.
        /// </summary>
        public byte[] Ping(int motorPosition)
        {
            byte[] ping = new byte[samples];
            double sampleLength = sampleRate * 1e-9 * Math.Pow(2, oversamples) * SpeedOfSound / 2;
            int wall = WallSample(motorPosition);

            for (int i = 0; i < samples; i++)
            {
                double distance = i * sampleLength;
                ping[i] = (byte)(distance < 0.03 ? 200 : 10);
                if (Math.Abs(i - wall) <= 1)
                    ping[i] = (byte)((i == wall ? 100 : 50) + 20 * Math.Min(7, txPower));
            }

            return ping;
        }

        /// <summary>
        /// The sample the wall falls on at a motor position; the head sits HeadOffset off the pipe's
        /// axis towards position 0.
        /// </summary>
        private int WallSample(int motorPosition)
        {
            double angle = motorPosition * 0.9 * Math.PI / 180;
            double distance = -HeadOffset * Math.Cos(angle) +
                Math.Sqrt(PipeRadius * PipeRadius - Math.Pow(HeadOffset * Math.Sin(angle), 2));

            return (int)(distance / (sampleRate * 1e-9 * Math.Pow(2, oversamples) * SpeedOfSound / 2));
        }

        /// <summary>
        /// The pings' motor positions across the arc around the centre, cut at the motor's ends, in
        /// the order of a clockwise sweep.
        /// </summary>
        private int[] SweepPositions()
        {
            int half = (int)Math.Round(arc / 0.9 / 2);
            int middle = (int)Math.Round(centre / 0.9);
            int first = Math.Max(0, middle - half);
            int last = Math.Min(399, middle + half - 1);
            int[] positions = new int[(last - first) / step + 1];
            for (int k = 0; k < positions.Length; k++)
                positions[k] = first + k * step;

            return positions;
        }

        /// <summary>
        /// The 1-byte ack, a ping a repeat period across the arc, then "+" (clockwise, positions
        /// rising) or "-". The head starts from the end of the arc it is nearer, so it sweeps back
        /// and forth.
        /// </summary>
        private void Sweep(IPEndPoint sender)
        {
            int[] positions = SweepPositions();
            bool clockwise = position <= (positions[0] + positions[positions.Length - 1]) / 2;
            int lost = LoseNextPing ? positions.Length / 2 : -1;
            LoseNextPing = false;

            Reply(sender, new byte[] { 0x57 });
            Stopwatch clock = Stopwatch.StartNew();
            for (int k = 0; k < positions.Length; k++)
            {
                position = positions[clockwise ? k : positions.Length - 1 - k];
                int ahead = (int)((k + 1) * repeatPeriodMs - clock.Elapsed.TotalMilliseconds);
                if (ahead > 0)
                    Thread.Sleep(ahead);
                if (k != lost)
                    Reply(sender, Ping(clockwise ? position : position + Backlash));
            }
            Reply(sender, new byte[] { (byte)(clockwise ? '+' : '-'), (byte)'\r' });
        }

        #endregion // Pings
    }
}
