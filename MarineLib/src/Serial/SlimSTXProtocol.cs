/*
 * Sends a length-prefixed frame over the base class's port and waiting machinery. The frame is 2,
 * a two-byte high-first payload length, the payload, 3 and an XOR checksum, with no address and no
 * doubled bytes. SendMessage writes the frame, and ReceiveMessage reads the reply straight from
 * the port, waiting for the length the reply announces rather than polling a unit. StripProtocol
 * then copies out that many payload bytes. Because StripProtocol and ChecksumCorrect are
 * overrides, the inherited addressed sends use these versions too.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace MarineLib.Serial
{
    public class SlimSTXProtocol : STXProtocol
    {
        public SlimSTXProtocol(SerialPort serialPort)
            : base(serialPort)
        { }

        public byte[] SendMessage(byte[] message, int pollTimeout)
        {
            return SendMessage(message, true, pollTimeout);
        }

        /// <summary>
        /// Discards input before each write and again after a good reply. Returns the payload, or
        /// null after retries attempts.
        /// </summary>
        public byte[] SendMessage(byte[] message, bool ackRequired, int pollTimeout)
        {
            byte[] wrappedMessage = WrapProtocol(message);
            for (int i = 0; i < retries; i++)
            {
                serialPort.DiscardInBuffer();
                if (ackRequired)
                {
                    CheckForACKBegin();
                }
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);

                byte[] response = ReceiveMessage(pollTimeout);
                if (response != null)
                {
                    serialPort.DiscardInBuffer();
                    return StripProtocol(response);
                }
            }

            return null;
        }

        /// <summary>
        /// Each of the retries rounds gives timeoutPeriod ms to collect a frame. Once three bytes
        /// from the 2 are in, bytes 1 and 2 give the payload length, and the frame is complete at
        /// length + 5 bytes. For example, 2, 0, 3 announces 3 payload bytes, so 8 bytes are copied
        /// and checked. A bad checksum clears the buffer and starts the next round. Bytes after the
        /// frame are not copied.
        /// </summary>
        private byte[] ReceiveMessage(int timeoutPeriod)
        {
            long prevTime, timeoutTime, freq;

            SafeNativeMethods.QueryPerformanceFrequency(out freq);

            // Three attempts to receive the message
            for (int i = 0; i < retries; i++)
            {
                SafeNativeMethods.QueryPerformanceCounter(out prevTime);
                timeoutTime = prevTime + (freq / 1000) * timeoutPeriod;

                // Loop to receive bytes
                List<byte> message = new List<byte>();
                bool messageStart = false;
                int messageLength = -1;
                long currentTime;
                do
                {
                    // Read in the bytes
                    if (serialPort.BytesToRead > 0)
                    {
                        byte[] bytes = new byte[serialPort.BytesToRead];
                        serialPort.Read(bytes, 0, bytes.Length);
                        message.AddRange(bytes);

                        // Toss out all the bytes until we hit an STX
                        if (!messageStart)
                        {
                            while (message.Count > 0)
                            {
                                if (message[0] == 2)
                                {
                                    messageStart = true;
                                    break;
                                }
                                message.RemoveAt(0);
                            }
                        }

                        bool error = false;
                        // Now that we have the start, see if we know how many bytes we're reading
                        if (messageLength == -1 && message.Count > 2)
                        {
                            // High byte first: 0x01, 0x02 means 258.
                            messageLength = (message[1] * 256) + message[2];
                        }

                        // We have the correct amount of bytes
                        if (message.Count >= messageLength + 5)
                        {
                            byte[] msg = new byte[messageLength + 5];
                            message.CopyTo(0, msg, 0, messageLength + 5);
                            if (ChecksumCorrect(msg))
                            {
                                return msg;
                            }
                            else
                            {
                                error = true;
                            }
                        }

                        if (error)
                        {
                            message.Clear();
                            break;
                        }
                    }

                    SafeNativeMethods.QueryPerformanceCounter(out currentTime);
                } while (currentTime <= timeoutTime);
            }

            return null;
        }

        /// <summary>
        /// Copies length bytes starting three places after the first 2. For example, 2, 0, 2, 9, 8,
        /// 3, c yields 9, 8.
        /// </summary>
        protected override byte[] StripProtocol(byte[] message)
        {
            int curIndex = 0;
            for (; curIndex < message.Length; curIndex++)
            {
                if (message[curIndex] == 2)
                {
                    break;
                }
            }
            int msgLength = message[curIndex + 1] * 256 + message[curIndex + 2];
            byte[] returnMessage = new byte[msgLength];
            Array.Copy(message, curIndex + 3, returnMessage, 0, msgLength);
            return returnMessage;
        }

        /// <summary>
        /// Slim frames double no byte, so every byte before the checksum counts once.
        /// </summary>
        protected override bool ChecksumCorrect(byte[] message)
        {
            // Starting from 0 means the leading 2 is included, the same as in WrapProtocol.
            byte checkSum = 0;
            for (int i = 0; i < message.Length - 1; i++)
            {
                checkSum ^= message[i];
            }
            return checkSum == message[message.Length - 1];
        }

        /// <summary>
        /// This is an overload, not an override, so inherited addressed sends keep the base
        /// framing. The length field holds 0 to 65535, and larger lengths wrap. For example,
        /// payload {9} gives 2, 0, 1, 9, 3 and checksum 9, because 2^0^1^9^3 = 9.
        /// </summary>
        protected byte[] WrapProtocol(byte[] message)
        {
            byte[] fullMessage = new byte[5 + message.Length];

            int curIndex = 0;

            // Add begin byte (STX)
            fullMessage[curIndex] = 2;
            byte XORedMessage = fullMessage[curIndex++];

            // Add length
            fullMessage[curIndex] = (byte)(message.Length / 256);
            XORedMessage ^= fullMessage[curIndex++];
            fullMessage[curIndex] = (byte)(message.Length);
            XORedMessage ^= fullMessage[curIndex++];

            // Add rest of message
            for (int i = 0; i < message.Length; i++)
            {
                fullMessage[curIndex++] = message[i];
                XORedMessage ^= message[i];
            }

            // Add END byte (ETX)
            fullMessage[curIndex] = 3;
            XORedMessage ^= fullMessage[curIndex++];

            // Add checksum
            fullMessage[curIndex++] = XORedMessage;

            return fullMessage;
        }
    }
}
