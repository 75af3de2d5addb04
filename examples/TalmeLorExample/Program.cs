// TalmeLor example: finds the unit at the address given (UDP port 12345), or with "ether" the unit on
// a raw Ethernet link, through CommInterface and prints its firmware version.
//   mono examples/TalmeLorExample/bin/Debug/net48/TalmeLorExample.exe 127.0.0.1
//   stubs/netns.sh mono examples/TalmeLorExample/bin/Debug/net48/TalmeLorExample.exe ether   (as root, see README)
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
                Console.Error.WriteLine("usage: TalmeLorExample.exe <unit address> | ether");
                return 2;
            }

            ManualResetEvent found = new ManualResetEvent(false);
            ICommDevice commDevice = (args[0] == "ether") ? (ICommDevice)new MEEthernetDevice() : new UDPDevice(IPAddress.Parse(args[0]));
            CommInterface commInterface = new CommInterface(commDevice);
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
