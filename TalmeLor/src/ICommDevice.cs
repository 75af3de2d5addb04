/*
 * A transport-neutral contract for talking to a unit. It finds the unit with ScanForDevice and
 * DeviceFound, exchanges command and reply through SendCommand, reads further packets with
 * ReceivePacket(s) and reports raw traffic through IOReport.
 */
using System;
using System.Collections.Generic;

namespace TalmeLor
{
    public interface ICommDevice
    {
        event EventHandler DeviceFound;

        event EventHandler<IOReportEventArgs> IOReport;

        bool DeviceConnected { get; }

        string Identifier { get; set; }

        void Close();

        void ScanForDevice();

        CommResult GetFirmwareVersion(out string firmwareVersion);

        CommResult SendCommand(byte[] datagram, int timeout, out byte[] receivedMessage);

        void SendOverrideCommand(byte[] datagram);

        CommResult ReceivePacket(int timeout, out byte[] receivedPacket);

        CommResult ReceivePackets(int expected, int timeout, out List<byte[]> receivedPackets);
    }
}
