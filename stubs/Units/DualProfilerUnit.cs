// Dual profiler stand-in unit: a plain replacement for the dual profiler head that these machines
// lack, written from the commands DualProfilerDevice.cs sends. Each UDP datagram to port 12345 is
// one command of an ASCII letter and fixed-width uppercase hex fields; Handle answers it with one
// datagram whose first byte is the reply type, through the pipe profiler unit's receive loop.
// Motor positions are steps of one gradian (400 a turn); captures echo a pipe wall WallRange
// metres around the head, at the pipe unit's speed of sound, with every time field of the
// parameter block in microseconds.
//   mono stubs/Units/bin/Debug/net48/Units.exe dual [address, default 127.0.0.1]
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Units
{
    public class DualProfilerUnit : IDisposable
    {
        public const int Port = 12345;
        const int StepsPerTurn = 400;

        public string Version { get; set; } = "2.10";

        // The dual profiler's place in the library's device types
        public byte TypeCode { get; set; } = 1;

        public double WallRange { get; set; } = 1.0;

        // Transmit frequency in Hz, as the last accepted "F" left it
        public int Frequency { get; private set; } = 500;

        // The 18 parameter characters: TxPulse 10, MutePulse 20, PreActiveDelay 100,
        // SampleInterval 10, Samples 500, SweepArc 100, TiltStep 1, RotateStep 1, HeadOffset 0
        string parameters = "0A1400640A1F464110";
        int tilt, rotate;

        UdpClient udp;

        // A unit without a transport: commands reach it through Handle
        public DualProfilerUnit()
        {
        }

        // A unit answering on address:12345
        public DualProfilerUnit(IPAddress address)
        {
            udp = new UdpClient(new IPEndPoint(address, Port));
            new Thread(() => PipeProfilerUnit.Serve(udp, Reply)) { IsBackground = true }.Start();
        }

        void Reply(byte[] command, IPEndPoint host)
        {
            byte[] reply = Handle(command);
            if (reply != null)
                udp.Send(reply, reply.Length, host);
        }

        /// <summary>
        /// Answers one command. A command the unit does not know, or one too short for its
        /// fields, gets nothing; fields that are not hex, or out of range, get "U1".
        /// </summary>
        public byte[] Handle(byte[] command)
        {
            if (command.Length == 0)
                return null;
            string text = Encoding.ASCII.GetString(command);
            try
            {
                switch (text[0])
                {
                    case 'R':
                        return Encoding.ASCII.GetBytes("p" + parameters);
                    case 'P':
                        for (int i = 0; i < 18; i++)
                            Field(text, 1 + i, 1);
                        parameters = text.Substring(1, 18);
                        return Encoding.ASCII.GetBytes("U0");
                    case 'F':
                        int hz = Field(text, 1, 4);
                        if (hz < 300 || hz > 2000)
                            return Encoding.ASCII.GetBytes("U1");
                        Frequency = hz;
                        return Encoding.ASCII.GetBytes("U0");
                    case 'V':
                        return Encoding.ASCII.GetBytes("v" + Version);
                    case 'Q':
                        return new byte[] { (byte)'e', 0, TypeCode, 0, 0, 0 };
                    case 'X':
                        tilt = 0;
                        rotate = 0;
                        return Position('c');
                    case 'M':
                        return Position('c');
                    case 'D':
                        Step(1);
                        return Position('c');
                    case 'E':
                        Step(-1);
                        return Position('c');
                    case 'K':
                        rotate = Field(text, 1, 2);
                        return Position('c');
                    case 'U':
                        return Capture(text[1] == '0' ? 1 : text[1] == '1' ? -1 : 0);
                }
            }
            catch (ArgumentOutOfRangeException) { }
            catch (IndexOutOfRangeException) { }
            catch (FormatException)
            {
                return Encoding.ASCII.GetBytes("U1");
            }
            return null;
        }

        // Transmit and capture where the head points, then rotate one step: "d", the capture's
        // tilt and rotate positions, the parameter characters and Samples bytes of echo
        byte[] Capture(int direction)
        {
            if (direction == 0)
                return null;
            int txPulse = Field(parameters, 0, 2), mutePulse = Field(parameters, 2, 2);
            int preActiveDelay = Field(parameters, 4, 4), sampleInterval = Field(parameters, 8, 2);
            int samples = Field(parameters, 10, 3);
            byte[] reply = new byte[25 + samples];
            Position('d').CopyTo(reply, 0);
            Encoding.ASCII.GetBytes(parameters, 0, 18, reply, 7);

            // The echo lasts TxPulse from its arrival; a sample takes the part of it that falls
            // in its interval, and nothing while the receiver is muted
            double arrival = WallRange * 2 / PipeProfilerUnit.SpeedOfSound * 1e6;
            for (int i = 0; i < samples; i++)
            {
                double start = preActiveDelay + i * sampleInterval;
                double overlap = Math.Min(start + sampleInterval, arrival + txPulse) - Math.Max(start, arrival);
                if (start >= mutePulse && overlap > 0)
                    reply[25 + i] = (byte)(200 * Math.Min(overlap, sampleInterval) / sampleInterval + 55);
            }
            Step(direction);
            return reply;
        }

        void Step(int direction)
        {
            rotate = (rotate + direction + StepsPerTurn) % StepsPerTurn;
        }

        // The type letter, then tilt and rotate as three hex characters each
        byte[] Position(char type)
        {
            return Encoding.ASCII.GetBytes(type + tilt.ToString("X3") + rotate.ToString("X3"));
        }

        static int Field(string text, int offset, int length)
        {
            return int.Parse(text.Substring(offset, length), NumberStyles.AllowHexSpecifier);
        }

        public void Dispose()
        {
            if (udp != null)
                udp.Close();
        }
    }
}
