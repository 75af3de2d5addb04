/*
 * A framing contract for byte streams. It wraps outgoing messages, takes raw received bytes
 * through ProcessReceivedBytes, and returns whole packets within a timeout, with or without
 * checksum checks.
 */
using System.Collections.Generic;

namespace TalmeLor
{
    public interface IStreamProtocol
    {
        byte[] WrapProtocol(byte[] message);

        void ClearPacketBuffer();

        void ClearRxBuffer();

        void ProcessReceivedBytes(byte[] receivedBytes);

        CommResult ReceivePacket(int timeoutPeriod, out byte[] receivedPacket);

        CommResult ReceivePacketNoChecksum(int timeoutPeriod, out byte[] receivedPacket);

        CommResult ReceivePackets(int expected, int timeoutPeriod, out List<byte[]> receivedPackets);
    }
}
