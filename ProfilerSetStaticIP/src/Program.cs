/*
 * Reads a serial number and IP address from the command line and, when the address parses,
 * broadcasts it as the static IP setting for the pipe profiler interface with that serial number.
 */
using CommandLine;
using ProfilerLib.PipeProfiler;
using System;
using System.Net;
using System.Net.Sockets;

namespace ProfilerSetStaticIP
{
    class Program
    {
        public class Options
        {
            [Option('i', "ip", Required = true, HelpText = "Static IP Address. To disable set to 0.0.0.0")]
            public string IPAddress { get; set; }

            [Option('n', "serialNumber", Required = true, HelpText = "Serial Number of Pipe Profiler Interface.")]
            public ushort SerialNumber { get; set; }
        }

        static void Main(string[] args)
        {
            PipeProfilerDiscovery pipeproDiscovery = new PipeProfilerDiscovery();
            Options options = new Options();
            var parserResults = CommandLine.Parser.Default.ParseArguments<Options>(args);

            // If parsing fails, options stays the default instance with a null IPAddress, so the
            // check below skips the broadcast and the program exits.
            if (parserResults.GetType() == typeof(Parsed<Options>))
            {
                options = (parserResults as Parsed<Options>).Value;
            }

            if (options.IPAddress != null) {
                IPAddress ip;
                if (IPAddress.TryParse(options.IPAddress, out ip))
                {
                    Console.WriteLine("Setting serial number " + options.SerialNumber + " to " + options.IPAddress);
                    pipeproDiscovery.BroadcastStaticIPConfig(options.SerialNumber, ip);
                }
                else
                {
                    Console.WriteLine("Invalid IP Address Chosen");
                }
            }
        }
    }
}
