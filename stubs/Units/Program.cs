// Stand-in units: plain replacements for the sonar units that these machines lack, written from the
// project's own calls to them. Each unit is a class of its own that tests can start in-process;
// this program starts one of them by name until Ctrl-C:
//   mono stubs/Units/bin/Debug/net48/Units.exe <unit> [options]
//   pipe [address [serial]]   pipe profiler on UDP 30303 and 12345 of address (127.0.0.1), serial 1234
//   quad [address]            quad profiler on UDP 12345 of address (127.0.0.1)
//   dual [address]            dual profiler on UDP 12345 of address (127.0.0.1)
//   serial [address]          serial unit on a pseudo-terminal (prints its port); slim frames, or addressed ones to address
//   ether <interface>         raw-Ethernet unit on that interface, answering as the quad profiler (as root)
using System;
using System.Net;
using System.Threading;

namespace Units
{
    class Program
    {
        static int Main(string[] args)
        {
            IDisposable unit = null;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "quad":
                    unit = new QuadProfilerUnit(IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1"));
                    break;
                case "pipe":
                    unit = new PipeProfilerUnit(IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1"),
                        args.Length > 2 ? ushort.Parse(args[2]) : (ushort)1234);
                    break;
                case "dual":
                    unit = new DualProfilerUnit(IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1"));
                    break;
                case "serial":
                    unit = new SerialUnit(args.Length > 1 ? int.Parse(args[1]) : -1);
                    Console.WriteLine(((SerialUnit)unit).PortName);
                    break;
                case "ether" when args.Length > 1:
                    unit = new EthernetUnit(args[1]);
                    break;
                default:
                    Console.Error.WriteLine("usage: Units.exe <unit> [options]");
                    return 2;
            }
            using (unit)
            {
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                Console.WriteLine(args[0] + " unit running; Ctrl-C stops it");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
