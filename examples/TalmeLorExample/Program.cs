// TalmeLor example: finds the unit at the address given (UDP port 12345) through CommInterface
// and prints its firmware version.
//   mono examples/TalmeLorExample/bin/Debug/net48/TalmeLorExample.exe 127.0.0.1
using System;
using System.Net;
using System.Threading;

using TalmeLor;

namespace TalmeLorExample
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TalmeLorExample.exe <unit address>");
                return 2;
            }

            ManualResetEvent found = new ManualResetEvent(false);
            CommInterface commInterface = new CommInterface(new UDPDevice(IPAddress.Parse(args[0])));
            commInterface.DeviceFound += (s, e) => found.Set();
            commInterface.Start();

            int exitCode = 1;
            if (found.WaitOne(10000))
            {
                string firmwareVersion;
                lock (commInterface.CommandLockObject)
                {
                    if (commInterface.CommDevice.GetFirmwareVersion(out firmwareVersion) == CommResult.Success)
                    {
                        Console.WriteLine("Device found at " + args[0] + ", firmware version " + firmwareVersion);
                        exitCode = 0;
                    }
                }
            }
            if (exitCode != 0)
            {
                Console.WriteLine("No device found at " + args[0]);
            }

            commInterface.Stop();
            return exitCode;
        }
    }
}
