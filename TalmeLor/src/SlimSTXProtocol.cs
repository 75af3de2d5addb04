using System;
using System.Collections.Generic;
using System.Threading;


namespace TalmeLor
{
  public class SlimSTXProtocol : IStreamProtocol, IDisposable
  {
    #region Declarations
    Thread processRxThread;
    List<byte[]> packetBuffer = new List<byte[]>();
    bool clearRxBuffer = false;
    Queue<byte[]> rxQueue = new Queue<byte[]>();
    protected AutoResetEvent processRxEvent = new AutoResetEvent(false);
    protected AutoResetEvent waitForPacket = new AutoResetEvent(false);
    #endregion Declarations

    public SlimSTXProtocol()
    {
      // kick off a rx thread to get the decoding from the main thread that reads from serial port
      processRxThread = new Thread(() => ProcessRx());
      // A background thread does not keep the process alive. ProcessRx loops forever, so this is
      // the only way the process can exit without stopping it.
      processRxThread.IsBackground = true;
      processRxThread.Start();
    }

    public void ClearPacketBuffer()
    {
      lock (packetBuffer)
      {
        packetBuffer.Clear();
      }
    }

    public void ClearRxBuffer()
    {
      this.clearRxBuffer = true;
    }

    /// <summary>
    /// Use this function to provide rx data to the protocol.  May be called
    /// multiple times with partial packets when the DataReceived event of a serialPort is used.
    /// 
    /// Store it directly in the buffer.  When the first byte arrives, check
    /// for the STX.
    /// - Allow clearing the buffer when there is a buffer overrun or underrun
    /// 
    /// </summary>
    /// <param name="receivedBytes"></param>
    public void ProcessReceivedBytes(byte[] receivedBytes)
    {
      lock (rxQueue)
      {
        // The array is queued by reference and decoded later on the rx thread, so the caller must
        // not reuse it. DataReceived allocates a new one per call.
        rxQueue.Enqueue(receivedBytes);
      }

      processRxEvent.Set();
    }

    /// <summary>
    /// Attempts to retrieve the next available packet from the packet buffer.
    /// </summary>
    /// <param name="timeoutPeriod">Wait timeout in milliseconds</param>
    /// <param name="receivedPacket">If a correct packet is received, this is the packet data</param>
    /// <returns>Timeout, BadChecksum, Success</returns>
    public CommResult ReceivePacket(int timeoutPeriod, out byte[] receivedPacket)
    {
      byte[] packet = null;
      receivedPacket = null;
      CommResult result;
      bool timeout = false;

      lock (packetBuffer)
      {
        if (packetBuffer.Count > 0)
        {
          packet = packetBuffer[0];
          packetBuffer.RemoveAt(0);
        }
        else
          waitForPacket.Reset();
      }

      if (packet == null)
      {
        // A signalled wait can still find the buffer empty if another reader took the packet
        // first. That case reports Failed rather than Timeout.
        timeout = (waitForPacket.WaitOne(timeoutPeriod) == false);

        lock (packetBuffer)
        {
          if (packetBuffer.Count > 0)
          {
            packet = packetBuffer[0];
            packetBuffer.RemoveAt(0);
          }
        }
      }

      if (packet != null)
      {
        // On a bad checksum the raw frame, with its framing, is handed back so the caller can log
        // it.
        if (ChecksumCorrect(packet))  // this one checks for correct STX as well
        {
          receivedPacket = StripProtocol(packet);
          result = CommResult.Success;
        }
        else
        {
          receivedPacket = packet;
          result = CommResult.BadChecksum;
        }
      }
      else
      {
        if (timeout)
          result = CommResult.Timeout;
        else
          result = CommResult.Failed;
      }

      return result;
    }

    /// <summary>
    /// Attempts to retrieve the next available packet from the packet buffer.
    /// </summary>
    /// <param name="timeoutPeriod">Wait timeout in milliseconds</param>
    /// <param name="receivedPacket">If a correct packet is received, this is the packet data</param>
    /// <returns>Timeout, BadChecksum, Success</returns>
    public CommResult ReceivePacketNoChecksum(int timeoutPeriod, out byte[] receivedPacket)
    {
      byte[] packet = null;
      receivedPacket = null;
      CommResult result;
      bool timeout = false;

      lock (packetBuffer)
      {
        if (packetBuffer.Count > 0)
        {
          packet = packetBuffer[0];
          packetBuffer.RemoveAt(0);
        }
        else
          waitForPacket.Reset();
      }

      if (packet == null)
      {
        timeout = (waitForPacket.WaitOne(timeoutPeriod) == false);

        lock (packetBuffer)
        {
          if (packetBuffer.Count > 0)
          {
            packet = packetBuffer[0];
            packetBuffer.RemoveAt(0);
          }
        }
      }

      // No checksum or framing check is made here. The packet is returned whole, with STX, length,
      // ETX and checksum bytes.
      if (packet != null)
      {
        receivedPacket = packet;
        result = CommResult.Success;
      }
      else
      {
        if (timeout)
          result = CommResult.Timeout;
        else
          result = CommResult.Failed;
      }

      return result;
    }

    public CommResult ReceivePackets(int expected, int timeoutPeriod, out List<byte[]> receivedPackets)
    {
      receivedPackets = new List<byte[]>();
      int numPackets = 0;
      bool timeout = false;

      // The timeout applies to each wait, not to the whole call, so the total time can be several
      // times timeoutPeriod. An expected of 0 returns Success with an empty list.
      while ((receivedPackets.Count < expected) && (timeout == false))
      {
        // always check for any packets already in the buffer
        lock (packetBuffer)
        {
          numPackets = packetBuffer.Count;
        }

        // if we need more, wait for those to arrive
        if (numPackets < expected)
        {
          timeout = waitForPacket.WaitOne(timeoutPeriod) == false;
          // The event is reset after every wait so that a signal already consumed is not seen
          // again on the next loop.
          waitForPacket.Reset();
        }

        // lock down the buffer
        lock (packetBuffer)
        {
          numPackets = packetBuffer.Count;
          if (numPackets > 0)
          {
            // clip the range to get our expected number
            if (numPackets > expected - receivedPackets.Count)
              numPackets = expected - receivedPackets.Count;

            // Get all the packets for processing
            List<byte[]> somePackets = packetBuffer.GetRange(0, numPackets);
            packetBuffer.RemoveRange(0, numPackets);

            // Decode them
            for (int n = 0; n < somePackets.Count; n++)
            {
              // Packets failing the checksum are dropped but still count against the clipped
              // range, so the loop may need further waits to reach expected.
              if (ChecksumCorrect(somePackets[n]) == true)
              {
                receivedPackets.Add(StripProtocol(somePackets[n]));
              }
            }
          }
        }
      }

      if (receivedPackets.Count == expected)
        return CommResult.Success;
      else
      {
        if (timeout)
          return CommResult.Timeout;
        else
          return CommResult.Failed;
      }
    }

    public byte[] WrapProtocol(byte[] message)
    {
      // Frame layout is STX (0x02), length high byte, length low byte, payload, ETX (3), then one
      // checksum byte, so the frame is always 5 bytes longer than the payload. For example,
      // payload {0x10} becomes 02 00 01 10 03 10.
      byte[] output = new byte[5 + message.Length];
      int n = 0;
      output[n] = (byte)0x02;

      // The checksum is seeded with the STX, so it is the XOR of every byte before it, ETX
      // included. ChecksumCorrect also starts from byte 0, so both sides must keep covering the
      // same bytes.
      byte cksum = output[n++];

      // Only 16 bits of length fit in the header. The byte casts keep the low 16 bits of a longer
      // payload, so the header no longer matches the bytes sent.
      output[n] = (byte)(message.Length >> 8);
      cksum ^= output[n++];
      output[n] = (byte)message.Length;
      cksum ^= output[n++];

      for (int i = 0; i < message.Length; i++)
      {
        output[n++] = message[i];
        cksum ^= message[i];
      }

      output[n] = 3;
      cksum ^= output[n++];

      output[n++] = cksum;

      return output;
    }

    #region Private Functions

    void ProcessRx()
    {
      List<byte> rxBuffer = new List<byte>();

      while (true)
      {
        // The flag is only seen when this thread wakes, which happens after the next
        // ProcessReceivedBytes call. Chunks already queued are appended after the clear, so they
        // survive it.
        if (clearRxBuffer)
        {
          rxBuffer.Clear();
          clearRxBuffer = false;
        }

        lock (rxQueue)
        {
          while (rxQueue.Count > 0)
          {
            rxBuffer.AddRange(rxQueue.Dequeue());
          }
        }

        byte[] bytes = rxBuffer.ToArray();

        int startPacket = -1;
        int endPacket = -1;

        for (int i = 0; i < bytes.Length; i++)
        {
          // find the next STX
          startPacket = -1;
          for (; i < bytes.Length; i++)
          {
            if (bytes[i] == 0x02)
            {
              startPacket = i;
              break;
            }
          }
          if (startPacket > -1)
          {
            // we have an STX in the buffer which may not be real
            if ((bytes.Length - startPacket) <= 2)
              break;      // we don't have the whole protocol header yet so stop processing

            // The length is big-endian, as WrapProtocol writes it. Headers 02 01 04 give 260
            // payload bytes, so 265 bytes from the STX are needed before the packet is cut out.
            int messageLength = (bytes[startPacket + 1]) * 256 + bytes[startPacket + 2];

            if ((bytes.Length - startPacket) < (messageLength + 5))
            {
              // We don't have the complete packet yet so we have to stop processing
              break;
            }
            else
            {
              // we have at least one complete packet
              // get the packet bits and queue for further processing
              byte[] packet = new byte[messageLength + 5];
              Buffer.BlockCopy(bytes, startPacket, packet, 0, messageLength + 5);

              lock (packetBuffer)
              {
                // The Set happens inside the packetBuffer lock. ReceivePacket resets the event
                // under the same lock only when the buffer is empty, so a packet added between its
                // check and its wait still wakes it.
                packetBuffer.Add(packet);

                // make sure any processes waiting on a packet know there is one available
                this.waitForPacket.Set();
              }

              endPacket = startPacket + messageLength + 5;
              // The next STX search resumes right after this packet's checksum byte. Bytes inside
              // a complete packet are never taken as a new STX.
              i = endPacket - 1;    // subscript will be incremented by i++ at loop end
            }
          }
        }

        // Clear out bytes as processed
        if (bytes.Length > 0)
        {
          // startPacket holds the result of the last search only. -1 means the bytes after the
          // last complete packet hold no STX, so everything can go, because complete packets are
          // already copied out.
          if (startPacket == -1)  // no start bytes, clear all bytes
          {
            rxBuffer.RemoveRange(0, bytes.Length);
          }
          else if (endPacket != -1)   // clear up to the end of the last complete packet
          {
            // An incomplete packet after endPacket is kept for the next pass. If no packet
            // completed at all, nothing is removed, and any bytes before a partial STX stay as
            // well.
            rxBuffer.RemoveRange(0, endPacket);
          }
        }

        // wait for next events
        processRxEvent.WaitOne();
      }
    }

    byte[] StripProtocol(byte[] buffer)
    {
      // This overload trusts the header length. A frame shorter than length + 3 bytes makes
      // BlockCopy throw; the public overload clamps instead.
      int datagramLength = buffer[1] * 256 + buffer[2];
      byte[] message = new byte[datagramLength];

      Buffer.BlockCopy(buffer, 3, message, 0, datagramLength);

      return message;
    }

    /// <summary>
    /// Strips the STX, Checksum and Count bytes off of the start of the buffer.   Copies data bytes
    /// into a new byte array and returns the buffer to the caller.  The returned buffer could have
    /// less data than the original buffer has allocated to it.
    /// This version allows you to operate on the same byte[] buffer.
    /// </summary>
    /// <param name="buffer">The byte[] to strip</param>
    /// <param name="offset">The start position of the datagram within the byte[] buffer</param>
    /// <returns>The byte array that was stripped of protocol</returns>
    public byte[] StripProtocol(byte[] buffer, int offset)
    {
      int datagramLength = buffer[offset + 1] * 256 + buffer[offset + 2];
      // The length is clamped to the bytes after the header. For example, a 10-byte buffer at
      // offset 0 whose header says 20 yields 7 bytes.
      if (datagramLength > (buffer.Length - (offset + 3)))
      {
        datagramLength = (buffer.Length - (offset + 3));
      }

      byte[] message = new byte[datagramLength];

      Buffer.BlockCopy(buffer, offset + 3, message, 0, datagramLength);

      return message;
    }

    public bool ChecksumCorrect(byte[] message)
    {
      if (message == null) return false;

      if (message.Length == 0) return false;

      byte cksum = message[0];

      for (int i = 1; i < message.Length - 1; i++)
      {
        cksum ^= message[i];
      }

      if (cksum == message[message.Length - 1])
      {
        return true;
      }

      return false;
    }

    public bool ChecksumCorrect(byte[] message, int offset, int messageLength)
    {
      if (message == null) return false;

      if (message.Length == 0) return false;

      // endOfMessage is the index of the checksum byte. With offset 4 and messageLength 6, bytes
      // 4..8 are XORed and compared with byte 9.
      int endOfMessage = offset + messageLength - 1;     // subtract 1 to strip off the checksum
      byte cksum = message[offset];

      for (int i = offset + 1; i < endOfMessage; i++)
      {
        cksum ^= message[i];
      }

      if (cksum == message[endOfMessage])
      {
        return true;
      }
      return false;
    }

    #endregion Private Functions

    #region IDisposable Support
    protected bool Disposed { get; private set; }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!this.Disposed)
      {
        if (disposing)
        {
          if (processRxEvent != null)
          {
            processRxEvent.Close();
            processRxEvent = null;
          }
          if (waitForPacket != null)
          {
            waitForPacket.Close();
            waitForPacket = null;
          }
        }

        this.Disposed = true;
      }
    }

    // This destructor will run only if the Dispose method does not get called.
    ~SlimSTXProtocol()
    {
      // From the finalizer the wait handles are not touched, since they may already have been
      // finalized.
      Dispose(false);
    }
    #endregion
  }
}
