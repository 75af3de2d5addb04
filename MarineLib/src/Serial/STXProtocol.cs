/*
 * Frames byte messages for a serial link and runs write, acknowledge, poll and read exchanges over
 * one SerialPort. A send wraps the payload with WrapProtocol, writes it, can wait for a single 6
 * byte, then polls a unit with PollForMessage and unwraps the reply with StripProtocol, and each
 * stage retries up to retries times. Every wait uses one ManualResetEvent. The port's DataReceived
 * handler sets it, or a polling thread under Mono does, and one-shot timers set it through
 * CheckTimeout. The timer field holds whichever timer the latest wait armed. All calls on an
 * instance share that event and that field, so two exchanges running at once will wake on each
 * other's signals.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace MarineLib.Serial
{
    public class STXProtocol : IDisposable
    {
        #region Variables
        /// <summary>
        /// Attempt count for every send loop and for each receive loop inside it. With an
        /// acknowledgment required, SendMessage can write its frame up to 3 times, and each write
        /// can lead to up to 3 rounds of polling.
        /// </summary>
        protected const int retries = 3;
        protected SerialPort serialPort;
        /// <summary>
        /// Holds the one-shot timer armed by the latest wait. CheckForACKBegin stores it here so
        /// that CheckForACKWait can dispose it, and each new wait overwrites it.
        /// </summary>
        protected System.Threading.Timer timer;
        /// <summary>
        /// A manual-reset event, so it stays signalled until something resets it. Each wait resets
        /// it first, so that only a later data arrival or timer firing can end that wait.
        /// </summary>
        protected ManualResetEvent waitForResponse = new ManualResetEvent(false);
        #endregion Variables

        #region Constructors
        public STXProtocol(SerialPort serialPort)
        {
            this.serialPort = serialPort;
            // Links every data arrival to waitForResponse for the object's lifetime. Dispose
            // removes this handler.
            serialPort.DataReceived += serialPort_DataReceived;
            // Type.GetType("Mono.Runtime") is non-null only on Mono, and there the PollPort thread
            // does the signalling. IsBackground keeps that thread from holding the process open.
            if (Type.GetType("Mono.Runtime") != null)
            {
                new Thread(PollPort) { IsBackground = true }.Start();
            }
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Wraps the message with address 255 but polls masterID for the reply. Unlike SendMessage,
        /// it does not discard the input buffer first, so bytes already waiting are what the ACK
        /// check reads. Returns the unwrapped reply, or null after retries attempts without one.
        /// </summary>
        public byte[] SendGlobalMessage(byte[] message, byte masterID, bool ackRequired, int pollTimeout)
        {
            byte[] wrappedMessage = WrapProtocol(message, 255);
            for (int i = 0; i < retries; i++)
            {
                bool gotAck = true;
                if (ackRequired)
                {
                    // The 100 ms ACK timer is armed before the write, so an acknowledgment that
                    // arrives during Write still sets the event after its reset.
                    CheckForACKBegin();
                }
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);
                if (ackRequired)
                {
                    gotAck = CheckForACKWait();
                }
                if (gotAck)
                {
                    // A null reply means polling ran out of time. The loop then writes the whole
                    // frame again.
                    byte[] response = PollForMessage(masterID, pollTimeout);
                    if (response != null)
                    {
                        return StripProtocol(response);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same write-and-acknowledge loop as SendGlobalMessage, but with no poll. Returns
        /// true on the first acknowledgment, or at once when ackRequired is false. Returns false
        /// after retries attempts with no acknowledgment.
        /// </summary>
        public bool SendGlobalMessageNoResponse(byte[] message, byte masterID, bool ackRequired)
        {
            byte[] wrappedMessage = WrapProtocol(message, 255);
            for (int i = 0; i < retries; i++)
            {
                bool gotAck = true;
                if (ackRequired)
                {
                    CheckForACKBegin();
                }
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);
                if (ackRequired)
                {
                    gotAck = CheckForACKWait();
                }
                if (gotAck)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shorthand that always requires an acknowledgment.
        /// </summary>
        public byte[] SendMessage(byte[] message, byte unitID, int pollTimeout)
        {
            return SendMessage(message, unitID, true, pollTimeout);
        }

        /// <summary>
        /// Discards pending input before each attempt, so the ACK check and the poll see only bytes
        /// that came after this frame. It discards again after a good reply, so trailing bytes
        /// don't reach the next exchange. Returns the unwrapped payload, or null when all retries
        /// fail.
        /// </summary>
        public byte[] SendMessage(byte[] message, byte unitID, bool ackRequired, int pollTimeout)
        {
            byte[] wrappedMessage = WrapProtocol(message, unitID);
            for (int i = 0; i < retries; i++)
            {
                bool gotAck = true;
                serialPort.DiscardInBuffer();
                if (ackRequired)
                {
                    CheckForACKBegin();
                }
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);

                if (ackRequired)
                {
                    gotAck = CheckForACKWait();
                }
                if (gotAck)
                {
                    byte[] response = PollForMessage(unitID, pollTimeout);
                    if (response != null)
                    {
                        serialPort.DiscardInBuffer();
                        return StripProtocol(response);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Used to soak up random responses from instruments.
        /// </summary>
        /// <param name="message">message to send</param>
        /// <param name="expectedBytes">number of bytes we expect to receive. Function returns faster if all required bytes are received.</param>
        /// <param name="timeout">max amount of time to wait for responses</param>
        /// <returns>bytes received after sending message.</returns>
        public byte[] SendMessageNoProtocolResponse(byte[] message, int expectedBytes, int timeout)
        {
            // The outgoing message is still framed with address 255. Only the reply is taken raw.
            byte[] wrappedMessage = WrapProtocol(message, 255);
            for (int i = 0; i < retries; i++)
            {
                serialPort.DiscardInBuffer();
                // The reset comes before the timer is armed and the write is made, so the first
                // WaitOne ends only on a signal from this attempt.
                waitForResponse.Reset();
                TimeoutObject timeoutObject = new TimeoutObject();
                // One-shot timer: after timeout ms, CheckTimeout flags timeoutObject and sets the
                // event.
                timer = new System.Threading.Timer(CheckTimeout, timeoutObject, timeout, Timeout.Infinite);
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);
                // The timer also sets the event, so no wait lasts past timeout. The loop ends once
                // expectedBytes have arrived or time runs out. The event is reset only after a
                // wait, before the checks, so a timer firing in between still ends the wait.
                waitForResponse.WaitOne();
                while (serialPort.BytesToRead < expectedBytes && !timeoutObject.timeout)
                {
                    waitForResponse.WaitOne();
                    waitForResponse.Reset();
                }
                timer.Dispose();
                // Everything buffered is returned, even if it is fewer or more bytes than
                // expectedBytes. An attempt that received nothing writes again, and after retries
                // empty attempts the result is null.
                if (serialPort.BytesToRead > 0)
                {
                    byte[] response = new byte[serialPort.BytesToRead];
                    serialPort.Read(response, 0, response.Length);
                    return response;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes first, then calls CheckForACK, which arms its timer after the write. An
        /// acknowledgment that arrives before that still counts, because CheckForACK skips the wait
        /// when bytes are already buffered.
        /// </summary>
        public bool SendMessageNoResponse(byte[] message, byte unitID, bool ackRequired)
        {
            byte[] wrappedMessage = WrapProtocol(message, unitID);
            for (int i = 0; i < retries; i++)
            {
                bool gotAck = true;
                serialPort.Write(wrappedMessage, 0, wrappedMessage.Length);

                if (ackRequired)
                {
                    gotAck = CheckForACK();
                }

                if (gotAck)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Waits up to timeout ms for a read that yields exactly one byte equal to b. Each wake
        /// reads all buffered bytes, so b arriving together with other bytes is consumed and
        /// ignored. Returns false once the timer flags the timeout.
        /// </summary>
        public bool WaitForByte(byte b, int timeout)
        {
            waitForResponse.Reset();
            TimeoutObject timeoutObject = new TimeoutObject();
            timer = new System.Threading.Timer(CheckTimeout, timeoutObject, timeout, Timeout.Infinite);
            while (!timeoutObject.timeout)
            {
                waitForResponse.WaitOne();
                waitForResponse.Reset();
                if (!timeoutObject.timeout)
                {
                    byte[] response = new byte[serialPort.BytesToRead];
                    serialPort.Read(response, 0, response.Length);
                    if (response != null && response.Length == 1)
                    {
                        if (response[0] == b)
                        {
                            timer.Dispose();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the 100 ms timer has not fired and the first buffered character
        /// is 6. ReadExisting takes everything buffered. On timeout the buffer is left unread.
        /// </summary>
        protected bool CheckForACK()
        {
            waitForResponse.Reset();
            TimeoutObject timeoutObject = new TimeoutObject();
            timer = new System.Threading.Timer(CheckTimeout, timeoutObject, 100, Timeout.Infinite);

            if (serialPort.BytesToRead == 0)
            {
                waitForResponse.WaitOne();
            }
            timer.Dispose();

            if (!timeoutObject.timeout)
            {
                string receivedRevStatus = serialPort.ReadExisting();
                if (receivedRevStatus.Length > 0 && (byte)receivedRevStatus[0] == 6)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// First half of a split ACK check: resets the event and arms a 100 ms timer. Its
        /// TimeoutObject is not kept, so CheckForACKWait decides by the buffered bytes and not by
        /// the flag.
        /// </summary>
        protected void CheckForACKBegin()
        {
            waitForResponse.Reset();
            TimeoutObject timeoutObject = new TimeoutObject();
            timer = new System.Threading.Timer(CheckTimeout, timeoutObject, 100, Timeout.Infinite);
        }

        /// <summary>
        /// Must follow CheckForACKBegin. Without it, the event may already be set, so the wait ends
        /// at once, or no timer is pending, so only data can end the wait. Bytes that arrive before
        /// the 100 ms timer fires are still checked after the timer wakes this wait.
        /// </summary>
        protected bool CheckForACKWait()
        {
            waitForResponse.WaitOne();
            timer.Dispose();

            if (serialPort.BytesToRead != 0)
            {
                string receivedRevStatus = serialPort.ReadExisting();
                if (receivedRevStatus.Length > 0 && (byte)receivedRevStatus[0] == 6)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the three-byte poll {1, 4, unitID}, waiting up to 25 ms after each, until bytes
        /// arrive or pollTimeout ms pass. It then collects bytes into a frame that starts with 2
        /// and ends with 4, 3 and a checksum byte. A frame whose checksum holds and whose address
        /// byte equals unitID is answered with 6 and returned still wrapped. A bad frame is
        /// answered with 21 and starts the next retry. Returns null if a polling round hears
        /// nothing.
        /// </summary>
        private byte[] PollForMessage(byte unitID, int pollTimeout)
        {
            byte[] pollMessage = new byte[3];
            pollMessage[0] = 1;
            pollMessage[1] = 4;
            pollMessage[2] = unitID;

            long prevTime, timeoutTime, freq, currentTime;
            // For example, with freq 10,000,000, freq / 1000 is 10,000, and a pollTimeout of 200
            // puts timeoutTime 2,000,000 counts after prevTime. The integer division truncates.
            SafeNativeMethods.QueryPerformanceFrequency(out freq);
            for (int i = 0; i < retries; i++)
            {
                SafeNativeMethods.QueryPerformanceCounter(out prevTime);
                timeoutTime = prevTime + (freq / 1000) * pollTimeout;

                // repeat polling until got a response
                do
                {
                    // Set up the polling timeout after the reset, which could otherwise clear its signal
                    waitForResponse.Reset();
                    TimeoutObject pollingTimeout = new TimeoutObject();
                    // Each poll waits at most 25 ms, and data arriving sooner ends the wait
                    // sooner.
                    timer = new System.Threading.Timer(CheckTimeout, pollingTimeout, 25, Timeout.Infinite);

                    // Send the poll
                    serialPort.Write(pollMessage, 0, pollMessage.Length);

                    // Wait for response
                    waitForResponse.WaitOne();
                    timer.Dispose();

                    SafeNativeMethods.QueryPerformanceCounter(out currentTime);

                    // If we have nothing and still have time, loop again; otherwise return null
                } while (serialPort.BytesToRead <= 0 && currentTime < timeoutTime);

                if (serialPort.BytesToRead > 0)
                {
                    // Loop to receive bytes
                    List<byte> message = new List<byte>();
                    // Once a 2 has been found this stays true, so later reads are appended without
                    // trimming.
                    bool messageStart = false;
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
                                // Drops leading bytes until the buffer starts with 2. If no 2 is
                                // present, the buffer empties and the next read is searched the
                                // same way.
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
                            // Look for if we have the whole message
                            for (int j = 0; j < message.Count - 2; j++)
                            {
                                // A doubled 04 is data; a single EOT before ETX ends the frame. The
                                // loop bound keeps the checksum byte after the pair inside the buffer.
                                if (message[j] == 4 && message[j + 1] == 4)
                                {
                                    // Skips the second 4 of a doubled pair, so that byte can't
                                    // start a new match.
                                    j++;
                                }
                                else if (message[j] == 4 && message[j + 1] == 3)
                                {
                                    // If we have extra bytes, we're reading something wrong so assume we have the message
                                    if (j < message.Count - 2)
                                    {
                                        // Keeps bytes up to the checksum at j + 2. For example,
                                        // with the 4, 3 pair at j = 5 and 10 bytes buffered, bytes
                                        // 8 and 9 are removed and 8 remain.
                                        message.RemoveRange(j + 3, message.Count - (j + 3));
                                    }

                                    // Check the checksum and that it is a message for us
                                    if (ChecksumCorrect(message.ToArray()) && message[1] == unitID)
                                    {
                                        // Writes 6 back to the unit before returning the
                                        // still-wrapped frame.
                                        Respond(6);
                                        return message.ToArray();
                                    }
                                    error = true;
                                    break;
                                }
                            }

                            if (error)
                            {
                                // Writes 21, drops the collected bytes and leaves the receive
                                // loop, so the next retry polls again.
                                Respond(21);
                                message.Clear();
                                break;
                            }
                        }
                        // Reading continues until the same deadline used for polling. A frame not
                        // complete by then moves on to the next retry.
                        SafeNativeMethods.QueryPerformanceCounter(out currentTime);
                    } while (currentTime <= timeoutTime);
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

		/// <summary>
		/// Writes one byte to the port. PollForMessage uses it for the 6 and 21 replies.
		/// </summary>
		protected void Respond(byte response)
		{
			byte[] responseMessage = new byte[1];
			responseMessage[0] = response;
			serialPort.Write(responseMessage, 0, 1);
		}

        /// <summary>
        /// Only signals the shared event. The waiting method does all reading from the port.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            waitForResponse.Set();
        }

        /// <summary>
        /// Mono never raises DataReceived, so there this thread wakes the waiter while bytes wait.
        /// </summary>
        private void PollPort()
        {
            // Checks about every millisecond until Disposed becomes true.
            // InvalidOperationException and NullReferenceException are caught and ignored, so the
            // thread survives them.
            while (!Disposed)
            {
                try
                {
                    if (serialPort.IsOpen && serialPort.BytesToRead > 0)
                    {
                        serialPort_DataReceived(serialPort, null);
                    }
                }
                catch (InvalidOperationException) { }
                catch (NullReferenceException) { }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Flags the TimeoutObject before setting the event, so a waiter woken by this callback
        /// already sees timeout as true.
        /// </summary>
        protected void CheckTimeout(Object stateInfo)
        {
            TimeoutObject t = (TimeoutObject)stateInfo;
            t.timeout = true;
            waitForResponse.Set();
        }

        /// <summary>
        /// Blocks the caller for about the given milliseconds using a fresh event and a one-shot
        /// timer. That timer goes into the shared timer field and replaces any timer stored there.
        /// </summary>
        private void Pause(int milliseconds)
        {
            ManualResetEvent pauseLock = new ManualResetEvent(false);
            pauseLock.Reset();
            timer = new System.Threading.Timer(PauseTimeout, pauseLock, milliseconds, Timeout.Infinite);
            pauseLock.WaitOne();
        }

        /// <summary>
        /// Timer callback that releases the wait in Pause.
        /// </summary>
        private void PauseTimeout(Object stateInfo)
        {
            ManualResetEvent m = (ManualResetEvent)stateInfo;
            m.Set();
        }

        /// <summary>
        /// Finds the first 2 and skips it and the address byte, or two bytes when the address is a
        /// doubled 4. It then copies payload bytes, turning each doubled 4 into one and stopping at
        /// the first single 4. For example, 2, 7, 9, 4, 4, 5, 4, 3, c yields 9, 4, 5. With no 2
        /// present, the result is empty.
        /// </summary>
        protected virtual byte[] StripProtocol(byte[] message)
        {
            List<byte> returnMessage = new List<byte>();
            int curIndex = 0;
            //If for some reason we got part of the message before the stx character, discard it
            for (; curIndex < message.Length; curIndex++)
            {
                if (message[curIndex] == 2)
                {
                    if (curIndex + 1 >= message.Length)
                    {
                        break;
                    }
                    byte unit = message[curIndex + 1];
                    break;
                }
            }

            // Start after the begin and address bytes; skip one more if the address byte is a doubled EOT
            if (curIndex + 1 < message.Length && message[curIndex + 1] == 4)
            {
                curIndex++;
            }
            curIndex += 2;
            for (int i = curIndex; i < message.Length - 1; i++)
            {
                byte b = message[i];
                if (b == 4)
                {
                    if (message[++i] == 4)
                    {
                        returnMessage.Add(4);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    returnMessage.Add(b);
                }
            }
            return returnMessage.ToArray();
        }

        /// <summary>
        /// Builds 2, address, payload, 4, 3, checksum, doubling each 4 in the address and payload
        /// so that a single 4 marks only the end. The checksum XORs every byte before it, counting
        /// a doubled 4 once. For example, address 1 with payload {4} gives 2, 1, 4, 4, 4, 3, 0,
        /// because 2^1^4^4^3 = 0.
        /// </summary>
        protected virtual byte[] WrapProtocol(byte[] message, byte unitID)
        {
            int extraBytes = 0;
            for (int i = 0; i < message.Length; i++)
            {
                if (message[i] == 4)
                {
                    extraBytes++;
                }
            }
            if (unitID == 4)
            {
                extraBytes++;
            }
            // Five framing bytes, plus the payload, plus one byte per doubled 4. The example above
            // needs 7.
            byte[] fullMessage = new byte[5 + message.Length + extraBytes];

            int curIndex = 0;

            // Add begin byte (STX)
            fullMessage[curIndex] = 2;
            byte XORedMessage = fullMessage[curIndex++];

            // Add address byte
            fullMessage[curIndex++] = unitID;
            XORedMessage ^= unitID;

            // Double the address byte if it is EOT
            if (unitID == 4)
            {
                fullMessage[curIndex++] = unitID;
            }

            // Add rest of message
            for (int i = 0; i < message.Length; i++)
            {
                fullMessage[curIndex++] = message[i];
                XORedMessage ^= message[i];
                if (message[i] == 4)
                {
                    fullMessage[curIndex++] = message[i];
                }
            }

            // Add END byte (EOT)
            fullMessage[curIndex] = 4;
            XORedMessage ^= fullMessage[curIndex++];

            // Add END byte (ETX)
            fullMessage[curIndex] = 3;
            XORedMessage ^= fullMessage[curIndex++];

            // Add checksum
            fullMessage[curIndex++] = XORedMessage;

            return fullMessage;
        }

        /// <summary>
        /// XORs the bytes from the first to the second-last, counting a doubled 4 once, and
        /// compares the result with the last byte. For 2, 1, 4, 4, 4, 3, 0, the pair at index 2
        /// counts once, and the end 4 at index 4 sees a 3 next and counts once. The XOR, 0,
        /// matches. Null or empty input returns false.
        /// </summary>
        protected virtual bool ChecksumCorrect(byte[] message)
        {
            if (message == null)
            {
                return false;
            }
            else if (message.Length == 0)
            {
                return false;
            }
            byte checkSum = message[0];
            int count = 1;
            int countEOT = 0;
            for (int i = 1; i < message.Length - 1; i++)
            {
                if (message[i] == 4 && message[i + 1] == 4)
                {
                    checkSum ^= message[i++];
                    count++;
                    countEOT++;
                }
                else
                {
                    checkSum ^= message[i];
                    count++;
                }
            }
            if (checkSum == message[message.Length - 1])
            {
                return true;
            }
            return false;
        }

        #region IDisposable Members
        /// <summary>
        /// Whether or not the object has been disposed.
        /// </summary>
        protected bool Disposed { get; private set; }

        /// <summary>
        /// Disposes of all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The cleanup has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of all unmanaged resources, and managed if indicated. Sets
        /// object to Disposed state.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Runs its body once. It unhooks the handler, disposes the event and the current
            // timer, and sets Disposed, which also ends the Mono polling thread. serialPort is not
            // closed or disposed here.
            if (!Disposed)
            {
                serialPort.DataReceived -= serialPort_DataReceived;

                if (waitForResponse != null)
                {
                    waitForResponse.Dispose();
                    waitForResponse = null;
                }
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }

                Disposed = true;
            }
        }

        /// <summary>
        /// Finalizer for this class.
        /// </summary>
        ~STXProtocol()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
        #endregion
        #endregion
    }
}
