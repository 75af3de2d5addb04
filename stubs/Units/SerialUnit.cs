// A stand-in for a serial unit, written from the project's calls to one: TalmeLor's SerialDevice with
// its SlimSTXProtocol, and MarineLib's STXProtocol and SlimSTXProtocol. socat makes a pseudo-terminal
// whose end for the caller is PortName (/dev/ttyUSB-unit..., a name Mono's SerialPort.GetPortNames
// lists; writing it under /dev needs root); the unit talks through socat's standard input and output.
// - Slim frames (no address given): 02, length high, length low, payload, 03, XOR of every earlier
//   byte. The version command (ME SV, or the legacy ME 0F) gets Version back, any other payload
//   comes back as it is.
// - Addressed frames (an address given): 02, address, payload, 04, 03, XOR of every earlier byte,
//   where a 04 in the address or payload is sent twice and counted once. A frame to the unit's address
//   gets ACK (06), or NAK (15) when its checksum is wrong; each poll (01 04 address) then gets the
//   payload back in a frame to that address, until the caller answers it with ACK.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Units
{
    public class SerialUnit : IDisposable
    {
        public const string Version = "SU 1.00";

        static int units;

        readonly int address;
        readonly Process socat;
        readonly List<byte> received = new List<byte>();
        byte[] reply;

        public string PortName { get; private set; }

        /// <summary>
        /// While set, the frames the unit sends carry a wrong checksum.
        /// </summary>
        public bool CorruptChecksum { get; set; }

        /// <param name="address">The unit's address for addressed frames; below 0 for slim frames.</param>
        public SerialUnit(int address = -1)
        {
            this.address = address;
            AcceptPseudoTerminals();
            PortName = "/dev/ttyUSB-unit" + Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref units);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + PortName + " STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            new Thread(Receive) { IsBackground = true }.Start();
            for (int i = 0; i < 1000 && !File.Exists(PortName); i++)
            {
                Thread.Sleep(10);
            }
            if (!File.Exists(PortName))
            {
                Dispose();
                throw new IOException("socat made no " + PortName);
            }
        }

        [DllImport("__Internal")]
        static extern void mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);

        /// <summary>
        /// A pseudo-terminal has no modem lines, and Mono's SerialPort opens no port whose DTR and RTS it
        /// can't set. In this process, setting a line of a terminal is taken as done (isatty answers
        /// libMonoPosixHelper's set_signal). A caller in another process calls this before opening the port.
        /// </summary>
        public static void AcceptPseudoTerminals()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libMonoPosixHelper.so", "isatty");
            }
        }

        /// <summary>
        /// Sends a slim frame with this payload, unasked.
        /// </summary>
        public void Send(byte[] payload)
        {
            List<byte> frame = new List<byte> { 2, (byte)(payload.Length >> 8), (byte)payload.Length };
            frame.AddRange(payload);
            frame.Add(3);
            Write(Close(frame, false));
        }

        byte[] AddressedFrame(byte[] payload)
        {
            List<byte> frame = new List<byte> { 2 };
            foreach (byte b in new[] { (byte)address }.Concat(payload))
            {
                frame.Add(b);
                if (b == 4)
                {
                    frame.Add(4);
                }
            }
            frame.Add(4);
            frame.Add(3);
            return Close(frame, true);
        }

        // Appends the checksum; in addressed frames each doubled 04 counts once.
        byte[] Close(List<byte> frame, bool addressed)
        {
            byte checksum = 0;
            for (int i = 0; i < frame.Count; i++)
            {
                checksum ^= frame[i];
                if (addressed && i > 0 && i < frame.Count - 2 && frame[i] == 4)
                {
                    i++;
                }
            }
            frame.Add(CorruptChecksum ? (byte)~checksum : checksum);
            return frame.ToArray();
        }

        void Write(byte[] bytes)
        {
            try
            {
                lock (socat)
                {
                    socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    socat.StandardInput.BaseStream.Flush();
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
        }

        void Receive()
        {
            try
            {
                Stream input = socat.StandardOutput.BaseStream;
                byte[] buffer = new byte[4096];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.AddRange(buffer.Take(count));
                    if (address < 0)
                    {
                        TakeSlimFrames();
                    }
                    else
                    {
                        TakeAddressedFrames();
                    }
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
        }

        void TakeSlimFrames()
        {
            while (received.Count > 0)
            {
                if (received[0] != 2)
                {
                    received.RemoveAt(0);
                    continue;
                }
                if (received.Count < 3)
                {
                    return;
                }
                int length = received[1] * 256 + received[2];
                if (received.Count < length + 5)
                {
                    return;
                }
                byte[] frame = received.Take(length + 5).ToArray();
                if (frame[length + 3] != 3 || frame.Take(length + 4).Aggregate((a, b) => (byte)(a ^ b)) != frame[length + 4])
                {
                    received.RemoveAt(0);
                    continue;
                }
                received.RemoveRange(0, length + 5);
                byte[] payload = frame.Skip(3).Take(length).ToArray();
                bool version = length >= 3 && payload[0] == 0x4D && payload[1] == 0x45
                    && (payload[2] == 0x0F || (length >= 4 && payload[2] == 0x53 && payload[3] == 0x56));
                Send(version ? Encoding.ASCII.GetBytes(Version) : payload);
            }
        }

        void TakeAddressedFrames()
        {
            while (received.Count > 0)
            {
                byte first = received[0];
                if (first == 1)
                {
                    if (received.Count < 3)
                    {
                        return;
                    }
                    if (received[1] == 4 && received[2] == address && reply != null)
                    {
                        Write(reply);
                    }
                    received.RemoveRange(0, 3);
                    continue;
                }
                if (first != 2)
                {
                    if (first == 6)
                    {
                        reply = null;
                    }
                    received.RemoveAt(0);
                    continue;
                }
                // Address and payload undoubled, up to the single 04 before 03 and the checksum
                List<byte> body = new List<byte>();
                int end = -1;
                for (int i = 1; i + 1 < received.Count && end < 0; i++)
                {
                    if (received[i] != 4)
                    {
                        body.Add(received[i]);
                    }
                    else if (received[i + 1] == 4)
                    {
                        body.Add(received[i++]);
                    }
                    else
                    {
                        end = i;
                    }
                }
                if (end < 0 || end + 2 >= received.Count)
                {
                    return;
                }
                byte checksum = body.Aggregate((byte)(2 ^ 4 ^ 3), (a, b) => (byte)(a ^ b));
                bool valid = received[end + 1] == 3 && received[end + 2] == checksum;
                received.RemoveRange(0, end + 3);
                if (body.Count > 0 && body[0] == address)
                {
                    if (valid)
                    {
                        reply = AddressedFrame(body.Skip(1).ToArray());
                    }
                    Write(new byte[] { (byte)(valid ? 6 : 0x15) });
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
                socat.WaitForExit();
            }
            catch (InvalidOperationException) { }
            File.Delete(PortName);
        }
    }
}
