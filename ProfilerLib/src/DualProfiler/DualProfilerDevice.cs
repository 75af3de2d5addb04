namespace ProfilerLib.DualProfiler
{
    using System;
    using ProfilerLib.Device;
    using System.Net.Sockets;
    using System.Net;
    using MarineLib;
    using TalmeLor;
    using System.Text;
    using System.Globalization;

    /// <summary>
    /// Drives one profiling head over UDP. Command arguments and reply fields are fixed-width
    /// uppercase hex text, and most replies start with a response type byte.
    /// </summary>
    public class DualProfilerDevice : BaseProfilerDevice
    {
        private Socket socket;
        private EndPoint remoteEndPoint;

        /// <summary>
        /// Device identification
        /// </summary>
        public ProfilerLib.Device.NetworkID DeviceID
        {
            get;
            set;
        }

        /// <summary>
        /// Receive buffer for socket operations
        /// </summary>
        private byte[] receiveBuffer = new byte[8192];

        /// <summary>
        /// Buffer the parameters to optimise reuse 
        /// </summary>
        private ParameterBlock parameters;

        /// <summary>
        /// Start at ushort.MaxValue until the first parsed motor reply overwrites them.
        /// </summary>
        private ushort rotatePosition = 65535;
        private ushort tiltPosition = 65535;
        /// <summary>
        /// Holds 500 until SetFrequency is acknowledged.
        /// </summary>
        private ushort frequency = 500;
        private Timer timer = new Timer();

        /// <summary>
        /// The device is addressed on UDP port 12345 at its own address. Bind errors are caught
        /// without being reported, so a constructed device can still fail on its first command.
        /// </summary>
        public DualProfilerDevice(NetworkID deviceID)
        {
            // post the device id
            this.DeviceID = deviceID;

            //  remote end point of the device
            remoteEndPoint = new IPEndPoint(deviceID.DeviceIPAddress, 12345);

            //  bind to the socket and receive any socket errors
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPAddress hostIP = deviceID.HostPCIPAddress;
            try
            {
                // Binding to the host address makes commands leave from that interface; port 0
                // lets the OS choose the local port.
                this.socket.Bind(new IPEndPoint(hostIP, 0));
                // Set only after a successful bind, since a throwing Bind skips this line.
                this.socket.ReceiveBufferSize = 131072;

            }
            catch (SocketException)
            {
            }
            catch (ArgumentNullException)
            {
                // report a problem with the host pc connection 
            }
            catch (ObjectDisposedException)
            {
                // socket has already been closed 
            }
            catch (System.Security.SecurityException)
            {
                // cant get permission for the socket operation
            }
        }

        /// <summary>
        /// Closing disposes the socket and it is never reopened. Later commands catch
        /// ObjectDisposedException and return CommError.
        /// </summary>
        public void Disconnect()
        {
            if (this.socket != null)
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Reads the parameters from the device 
        /// </summary>
        /// <param name="parameters">Parameter block that will be updated with the parameters</param>
        /// <returns></returns>
        public bool ReadParameters(out ParameterBlock parameters)
        {
            bool result = false;
            parameters = null;
            byte[] response;
            // Only a reply whose first byte is 112 counts. The one-second limit covers the whole
            // wait.
            if (this.SendCommand(new byte[1] { 82 }, 112, out response, 1000) == CommResult.Success)
            {
                // Offset 1 skips the response type byte before the 18 hex characters. Non-hex text
                // throws FormatException and out-of-range values throw from the ParameterBlock
                // setters; neither is caught here.
                result = this.ParseParameterBlock(response, 1, out parameters);
                if (result)
                {
                    // The cache is replaced only after a full parse. The capture methods read
                    // Samples from it.
                    this.parameters = parameters;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the parameteres to the device
        /// </summary>
        /// <param name="parameters">Parameter block to be sent to the device</param>
        /// <returns></returns>
        public bool WriteParameters(ParameterBlock parameters)
        {
            bool result = false;
            byte[] response;
            // One command byte plus 18 hex characters, the same layout ParseParameterBlock reads.
            byte[] command = new byte[19];
            command[0] = 80;
            // The setter ranges keep each field within its digit count. For example, TxPulse 10
            // becomes "0A" and Samples of at most 1000 becomes at most "3E8". Step and offset
            // values of at most 10 fit one digit.
            String val = parameters.TxPulse.ToString("X2"); // 2 bytes represent hex
            command[1] = (byte)val[0]; command[2] = (byte)val[1];
            val = parameters.MutePulse.ToString("X2"); // 2 bytes represent hex
            command[3] = (byte)val[0]; command[4] = (byte)val[1];
            val = parameters.PreActiveDelay.ToString("X4"); // 4 bytes represent hex
            command[5] = (byte)val[0]; command[6] = (byte)val[1]; command[7] = (byte)val[2]; command[8] = (byte)val[3];
            val = parameters.SampleInterval.ToString("X2"); // 2 bytes represent hex
            command[9] = (byte)val[0]; command[10] = (byte)val[1];
            val = parameters.Samples.ToString("X3"); // 3 bytes represent hex
            command[11] = (byte)val[0]; command[12] = (byte)val[1]; command[13] = (byte)val[2];
            val = parameters.SweepArc.ToString("X2"); // 2 bytes represent hex
            command[14] = (byte)val[0]; command[15] = (byte)val[1];
            val = parameters.TiltStep.ToString("X1"); // 1 byte represents hex
            command[16] = (byte)val[0];
            val = parameters.RotateStep.ToString("X1"); // 1 byte represents hex
            command[17] = (byte)val[0];
            val = parameters.HeadOffset.ToString("X1"); // 1 byte represents hex
            command[18] = (byte)val[0];

            // Success needs a reply of exactly two bytes with 48 as the second byte. Any other
            // reply leaves the cache untouched and returns false.
            if (this.SendCommand(command, 85, out response, 100) == CommResult.Success && response.Length == 2)
            {
                if (response[1] == 48)
                {
                    this.parameters = parameters;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the frequency of the transmitter and receiver
        /// </summary>
        /// <param name="frequency">Transmit frequency in Hz</param>
        /// <exception cref="ArgumentOutOfRangeException">If frequency is out of range 300 to 2000</exception>
        /// <returns>True if the frequency is accepted by the device</returns>
        public bool SetFrequency(ushort frequency)
        {
            // The accepted range is 300 to 2000 inclusive.
            if (frequency < 300 || frequency > 2000)
            {
                throw new ArgumentOutOfRangeException("frequency", "should be from 300 to 2000");
            }

            //  assume failure 
            bool result = false;
            byte[] response;

            //  format the frequency into a message
            String val = frequency.ToString("X4");
            // Four hex digits, so 500 Hz is sent as "01F4" and 2000 Hz as "07D0".
            byte[] command = new byte[] { 70, (byte)val[0], (byte)val[1], (byte)val[2], (byte)val[3] };

            if (this.SendCommand(command, 85, out response, 5000) == CommResult.Success)
            {
                // Accepted on "U0", as WriteParameters is; only then is the frequency cached.
                result = response.Length == 2 && response[1] == 48;

                if (result)
                {
                    this.frequency = frequency;
                }
            }

            return result;
        }


        public bool GetVersion(out string version)
        {
            // assume failure
            bool result = false;
            version = null;
            byte[] response;

            // The version string is the whole reply, including its leading response type byte.
            if (this.SendCommand(new byte[] { 86 }, 118, out response, 100) == CommResult.Success)
            {
                // Convert the response to a string 
                version = System.Text.Encoding.ASCII.GetString(response, 0, response.Length);
                result = true;
            }

            return result;
        }

        public bool GetType(out byte code)
        {
            // assume failure
            bool result = false;
            code = 0;
            byte[] response;

            // Waits up to 15 seconds. Only a six-byte reply counts, and the type code is taken
            // from its third byte.
            if (this.SendCommand(new byte[] { 81 }, 101, out response, 15000) == CommResult.Success)
            {
                // Convert the response to a device code
                if (response.Length == 6)
                {
                    code = response[2];
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the motor positions to zero,zero degrees. Can 
        /// take a few seconds to update.
        /// </summary>
        /// <returns></returns>
        public bool ResetMotorPositions()
        {
            //  assume failure
            bool result = false;
            byte[] response;

            // The 25 second limit covers the move back to zero described above.
            if (this.SendCommand(new byte[] { 88 }, 99, out response, 25000) == CommResult.Success)
            {
                // Writes straight into the cached fields. If the reply does not parse, both cached
                // positions are left at zero.
                result = this.ParseMotorPosition(response, out this.tiltPosition, out this.rotatePosition);
            }
            return result;
        }

        /// <summary>
        /// Turns off the motors.
        /// </summary>
        /// <returns></returns>
        public bool TurnMotorsOff()
        {
            //  assume failure
            bool result = false;
            byte[] response;

            if (this.SendCommand(new byte[] { 77 }, 99, out response, 5000) == CommResult.Success)
            {
                // As with the reset, a reply that fails to parse zeroes both cached positions.
                result = this.ParseMotorPosition(response, out this.tiltPosition, out this.rotatePosition);
            }
            return result;
        }

        /// <summary>
        /// The new rotate position goes to the caller, not to the cached field. The cached tilt is
        /// overwritten, and zeroed if the reply does not parse.
        /// </summary>
        public bool RotateClockwise(out ushort rotatePosition)
        {
            //  assume failure
            bool result = false;
            rotatePosition = 0;
            byte[] response;

            if (this.SendCommand(new byte[] { 68 }, 99, out response, 5000) == CommResult.Success)
            {
                result = this.ParseMotorPosition(response, out this.tiltPosition, out rotatePosition);
            }
            return result;
        }

        public bool RotateAntiClockwise(out ushort rotatePosition) {
            //  assume failure
            bool result = false;
            rotatePosition = 0;
            byte[] response;

            // Same handling as the clockwise move; only the command byte differs.
            if(this.SendCommand(new byte[]{69}, 99, out response, 5000) == CommResult.Success) {
                result = this.ParseMotorPosition(response, out this.tiltPosition, out rotatePosition);
            }
            return result;
        }

        /// <summary>
        /// Two hex digits carry 0 to 255 gradians; for example, 100 is sent as "64".
        /// </summary>
        public bool RotateToAngle(ushort angleGradians) {
            // Assume error
            bool result = false;
            byte[] response;

            // Format string to report in gradians 
            String val = angleGradians.ToString("X2");

            // Generate command
            byte[] command = new byte[] { 75, (byte)val[0], (byte)val[1]};

            if(this.SendCommand(command, 99, out response, 5000) == CommResult.Success) {
                // Both cached positions are updated from the reply, or zeroed if it does not
                // parse.
                result = this.ParseMotorPosition(response, out this.tiltPosition, out this.rotatePosition);
            }
            return result;
        }

        /// <summary>
        /// Needs a cached parameter block from a successful ReadParameters or WriteParameters,
        /// because the reply length is checked against its Samples. The position is read as three
        /// hex characters at bytes 4 to 6, and the samples start at byte 25.
        /// </summary>
        public bool TrasmitCaptureRotateClockwise(out ushort motorPosition, out byte[] data)
        {
            // Assume failure 
            motorPosition = 0;
            data = null;

            byte[] message;
            if (SendCommand(new byte[] { 85, 48 }, 100, out message, 5000) == CommResult.Success && message.Length >= 7) {
                // Non-hex position text throws FormatException, which is not caught.
                motorPosition = ushort.Parse(Encoding.ASCII.GetString(message, 4, 3), NumberStyles.HexNumber);

                // if specified samples equals the length of the payload - 25
                if (message.Length - 25 == parameters.Samples)
                {
                    // The reply must be exactly 25 bytes longer than Samples, for example 525
                    // bytes for 500 samples. Otherwise false is returned, even though
                    // motorPosition has already been set.
                    data = new byte[parameters.Samples];

                    // Extract the data from the message
                    Array.Copy(message, 25, data, 0, parameters.Samples); 

                    return true;
                }                
            }

            return false;
        }

        /// <summary>
        /// Same reply layout as the clockwise capture; only the second command byte differs, 49
        /// instead of 48.
        /// </summary>
        public bool TrasmitCaptureRotateAntiClockwise(out ushort motorPosition, out byte[] data)
        {
            // Assume failure 
            motorPosition = 0;
            data = null;

            byte[] message;

            if (SendCommand(new byte[] { 85, 49 }, 100, out message, 5000) == CommResult.Success && message.Length >= 7)
            {
                motorPosition = ushort.Parse(Encoding.ASCII.GetString(message, 4, 3), NumberStyles.HexNumber);

                // if specified samples equals the length of the payload - 25
                if (message.Length - 25 == parameters.Samples)
                {
                    data = new byte[parameters.Samples];

                    // Extract the data from the message
                    Array.Copy(message, 25, data, 0, parameters.Samples);

                    return true;
                }
                
            }

            return false;
        }

        /// <summary>
        /// Sends the command and waits for a response. The receivedBytes is an out parameter and returns only the range of bytes received.
        /// </summary>
        /// <param name="command">Command to be sent.</param>
        /// <param name="responseType">Expected response type.</param>
        /// <param name="receivedBytes">Response.</param>
        /// <param name="timeout">Time allowed for response in ms.</param>
        /// <returns></returns>
        protected CommResult SendCommand(byte[] command, byte responseType, out byte[] receivedBytes, int timeout)
        {
            // assume failure
            CommResult result = CommResult.CommError;
            // Returns Success with a copy of the first matching reply and Timeout once the limit
            // has passed. A failed send, a closed socket and any other outcome return CommError.
            receivedBytes = null;
            try
            {
                // Send the command 
                socket.SendTo(command, remoteEndPoint);
            }
            catch (SocketException)
            {
                return result;
            }
            catch (ArgumentNullException)
            {
                // report a problem with the host pc connection 
                return result;
            }
            catch (ObjectDisposedException)
            {
                // socket has already been closed 
                return result;
            }

            // Timing starts after the send, so the limit covers only the wait for a reply.
            this.timer.Reset();
            double  elapsedTime = 0;
            double seconds = timeout / 1000d;
            while (seconds > elapsedTime)
            {
                int receivedLength = 0;
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // Each receive waits only for the time still left, so discarded datagrams do
                    // not extend the overall limit. For example, with 1000 ms allowed and 0.3 s
                    // gone, the next receive waits 700 ms.
                    socket.ReceiveTimeout = timeout - (int)(elapsedTime * 1000);
                    // A receive timeout surfaces as a SocketException. It is caught so that the
                    // elapsed-time check decides the result.
                    receivedLength = socket.ReceiveFrom(receiveBuffer, ref sender);
                }
                catch (SocketException)
                {

                }
                catch (ArgumentNullException)
                {
                    // report a problem with the host pc connection 
                }
                catch (ObjectDisposedException)
                {
                    // socket has already been closed 
                    return result;
                }
                catch (System.Security.SecurityException)
                {
                    // cant get permission for the socket operation
                }

                // Datagrams from other addresses, or with a different first byte, are dropped and
                // the wait continues.
                if (receivedLength > 0 && this.IsFromDevice(sender))
                {
                    // if there is a valid response 
                    if (receiveBuffer[0] == responseType)
                    {
                        // The shared receive buffer is reused by the next call, so the reply is
                        // copied out.
                        receivedBytes = new byte[receivedLength];
                        Buffer.BlockCopy(receiveBuffer, 0, receivedBytes, 0, receivedLength);
                        result = CommResult.Success;
                        break;
                    }
                }

                // increment time
                this.timer.GetElapsedSeconds(ref elapsedTime);
            }

            if (elapsedTime > seconds)
            {
                result = CommResult.Timeout;
            }
            return result;
        }

        // For the move and capture motor command that does not return a response
        protected CommResult SendCommandNoResponse(byte[] command) {
            // Success only means the datagram was handed to the socket; nothing confirms that the
            // device received it.
            CommResult result = CommResult.CommError;

            try {
                // Send the command 
                socket.SendTo(command, remoteEndPoint);
                result = CommResult.Success; // Assume success as no response 
            } catch(SocketException) {
                return result;
            } catch(ArgumentNullException) {
                // report a problem with the host pc connection 
                return result;
            } catch(ObjectDisposedException) {
                // socket has already been closed 
                return result;
            }

            return result;
        }

        // Receive the data packet after move and trasmit
        protected CommResult ReceivePacket(out byte[] receivedBytes, int timeout) {
            // Initialize 
            receivedBytes = null;
            CommResult result = CommResult.CommError;

            try {
                // Waits for a single datagram only. A datagram from another address returns
                // CommError without waiting again, and the first byte is not checked.
                socket.ReceiveTimeout = timeout;
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int receivedLength = socket.ReceiveFrom(receiveBuffer, ref sender);

                if(receivedLength > 0 && this.IsFromDevice(sender)) {
                    // Copy the data received
                    receivedBytes = new byte[receivedLength];
                    Array.Copy(receiveBuffer, receivedBytes, receivedLength); 

                    // record success 
                    result = CommResult.Success;
                }
            } catch(SocketException) {

            } catch(ArgumentNullException) {
                // report a problem with the host pc connection 
            } catch(ObjectDisposedException) {
                // socket has already been closed 
            } catch(System.Security.SecurityException) {
                // cant get permission for the socket operation
            }
            
            return result;
        }

        /// <summary>
        /// Matches on address only, so a datagram from any port at the device's address is
        /// accepted.
        /// </summary>
        private bool IsFromDevice(EndPoint sender)
        {
            IPEndPoint source = sender as IPEndPoint;
            IPEndPoint device = this.remoteEndPoint as IPEndPoint;
            return source != null && device != null && source.Address.Equals(device.Address);
        }

        private bool ParseParameterBlock(byte[] message, int offset, out ParameterBlock parameters)
        {
            // assume failure
            parameters = null;
            bool result = false;

            // Eighteen hex characters, with widths 2, 2, 4, 2, 3, 2, 1, 1, 1 in field order. Extra
            // trailing bytes are ignored. Parse errors and setter range errors are not caught and
            // reach the caller.
            if (message.Length - offset >= 18)
            {
                // allocate memory
                parameters = new ParameterBlock();

                // populate from hex
                parameters.TxPulse = byte.Parse(Encoding.ASCII.GetString(message, offset, 2), NumberStyles.HexNumber);
                parameters.MutePulse = byte.Parse(Encoding.ASCII.GetString(message, 2 + offset, 2), NumberStyles.HexNumber);
                parameters.PreActiveDelay = ushort.Parse(Encoding.ASCII.GetString(message, 4 + offset, 4), NumberStyles.HexNumber);
                parameters.SampleInterval = byte.Parse(Encoding.ASCII.GetString(message, 8 + offset, 2), NumberStyles.HexNumber);
                parameters.Samples = ushort.Parse(Encoding.ASCII.GetString(message, 10 + offset, 3), NumberStyles.HexNumber);
                parameters.SweepArc = byte.Parse(Encoding.ASCII.GetString(message, 13 + offset, 2), NumberStyles.HexNumber);
                parameters.TiltStep = byte.Parse(Encoding.ASCII.GetString(message, 15 + offset, 1), NumberStyles.HexNumber);
                parameters.RotateStep = byte.Parse(Encoding.ASCII.GetString(message, 16 + offset, 1), NumberStyles.HexNumber);
                parameters.HeadOffset = byte.Parse(Encoding.ASCII.GetString(message, 17 + offset, 1), NumberStyles.HexNumber);

                result = true;
            }

            return result;
        }

        private bool ParseMotorPosition(byte[] message, out ushort tilt, out ushort rotate)
        {
            // assume failure
            bool result = false;
            tilt = 0;
            rotate = 0;

            // Exactly seven bytes: type 99, then tilt and rotate as three hex characters each, so
            // each position is at most 4095 (FFF).
            if (message.Length == 7 && message[0] == 99)
            {
                // Only FormatException is caught. On it the method returns false with both outputs
                // at zero.
                try
                {
                    tilt = ushort.Parse(Encoding.ASCII.GetString(message, 1, 3), NumberStyles.HexNumber);
                    rotate = ushort.Parse(Encoding.ASCII.GetString(message, 4, 3), NumberStyles.HexNumber);
                    result = true;
                }
                catch (FormatException)
                {

                }
            }
            return result;
        }
    }
}
