// Stand-in units: plain replacements for the sonar units that these machines lack, written from the
// project's own calls to them. Each unit is a class of its own that tests can start in-process;
// this program starts one of them by name until Ctrl-C:
//   mono stubs/Units/bin/Debug/net48/Units.exe <unit> [options]
using System;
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
                case "serial":
                    unit = new SerialUnit(args.Length > 1 ? int.Parse(args[1]) : -1);
                    Console.WriteLine(((SerialUnit)unit).PortName);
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
