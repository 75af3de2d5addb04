/*
 * Sends one discovery message through the library's discovery client, waits five seconds while
 * replies arrive in the background, then prints the IP address, MAC address and serial number of
 * each detected device, or a notice when the list is still empty.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace ProfilerDiscovery
{
    class Program
    {
        static void Main(string[] args)
        {
            
            Console.WriteLine("Sending Discovery Message. Please wait 5 seconds");
            ProfilerLib.PipeProfiler.PipeProfilerDiscovery theClient = new ProfilerLib.PipeProfiler.PipeProfilerDiscovery();
            theClient.SendDiscoveryMessage(null);
            System.Threading.Thread.Sleep(5000);//wait for asynchronous receiving of responses
            // The list is checked only after the wait, so replies arriving later may be missed.
            if (theClient.DetectedIDs.Count > 0)
            {
                // The leading tabs stand in for the row prefix so the column titles sit above the
                // values.
                Console.WriteLine("\t\t\t\tIP Address\tMAC Address\tSerialNumber");
                for (int i =0; i < theClient.DetectedIDs.Count;i++)
                {
                    ProfilerLib.Device.NetworkID id = theClient.DetectedIDs[i];
                    Console.WriteLine("Pipe Profiler Detected:\t\t"+id.DeviceIPAddress+"\t"+ id.MACAddress+"\t"+id.SerialNumber);
                }
            }
            else
                Console.WriteLine("No Devices Detected");
        }
    }
}
