/*
 * Builds the fixed-format binary commands for the sonar head and exchanges them with it. Each
 * command is a byte array that starts 0x4D 0x45, followed by a command code, spares and
 * parameters. Most commands are sent under the channel's CommandLockObject and count as accepted
 * only when the reply has an expected length and echoes the code letters. UpdateSettings drives
 * the private setters in one of two ways: it pushes everything in a fixed order, or it sends only
 * the fields that differ from the cached configuration, then resets the FPGA if any hardware write
 * was made. The cached configuration records values the device accepted, and Transmit and
 * GetImagingData read PulseLength and FlipData from it. The streaming readers receive fixed-layout
 * packets, place each payload by the cell number inside the packet, and stop on a packet count,
 * the last cell or a time limit.
 */
using System;
using MarineLib;
using TalmeLor;

namespace ProfilerLib.QuadProfiler
{
    ///////////////////////////////////////////////////////////////////////////////////////
    /// ALL THIS CODE IS FOR GQ FIRMWARE ONLY    //
    /////////////////////////////////////////////
    public partial class QuadProfilerDevice
    {
        #region Public Functions

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns></returns>
        public bool UpdateSettings(QuadProfilerConfiguration configuration, bool forceUpdate)
        {
           
            // With forceUpdate, every setting is pushed in a fixed order, beginning with the FPGA
            // power/reset and the MPU reset. Otherwise only the fields that differ from the cached
            // configuration are sent, and one FPGA reset follows at the end if any hardware write
            // was made.
            if (forceUpdate)
            {
                // Get Firmware Version
                string FirmwareVersion;
                ushort serialNumber;
                this.GetFirmwareVersion(out FirmwareVersion, out serialNumber);

                Timer connectTimer = new Timer();

                // Power up, reset all FPGAs and reset the MPU
                this.SetFPGAPowerAndReset();
                this.MPU_CPU_Reset();

                // A refused power write ends the forced update here and leaves the later settings
                // unsent. SetTransmitPower itself clamps the value to 100 and stores it in the
                // cache.
                if (!this.SetTransmitPower(configuration.TxPower))
                    return false;

                //Receiver shading
                double[] FIR = MathNet.Numerics.Window.Hamming(96);
                // Hamming(96) gives 96 window weights of at most 1, so after scaling by 2047 each
                // weight is at most 2047 before truncation to int.
                for (int i = 0; i < FIR.Length; i++)
                {
                    FIR[i] *= 2047;
                }
                // 4608 = 96 × 48 slots. Each of the 96 groups of 48 receives the first 48 window
                // weights, which are the rising half of the symmetric window.
                int[] shadingVector = new int[4608];
                for (int h = 0; h < 96; h++)
                {
                    for (int s = 0; s < 48; s++)
                    {
                        // Example: h = 2, s = 5 writes slot 48*2+5 = 101 with (int)FIR[5]. Every
                        // group therefore holds the same 48 values.
                        shadingVector[48 * h + s] = (int)FIR[s];
                    }
                }

                // SetReceiverShading encodes only entries 0–47 of this array, which are the first
                // group.
                this.SetReceiverShading(shadingVector);

                //TVG
                double cellWidth_m = (configuration.TVGRange / 1500.0 * 2.0) / 256.0;

                // The device receives 100 minus TVGPower as its log-control percentage, so a
                // TVGPower of 30 is sent as 70. SetReceiverGain clamps that to 100 and the gain to
                // 80.
                this.SetReceiverGain((byte)(100-configuration.TVGPower), (byte)configuration.TVGGain);

                // These cached TVG values are what the differential path compares against on the
                // next call.
                this.configuration.TVGPower = configuration.TVGPower;
                this.configuration.TVGRange = configuration.TVGRange;
                this.configuration.TVGGain = configuration.TVGGain;

                //receiver angle
                if (this.SetReceiverAngle((int)(configuration.SectorAngle / Math.PI * 180.0)))
                {
                    // The angle is cached only once the device acknowledges it. SetReceiverAngle
                    // is given whole degrees, truncated from the radians held in SectorAngle.
                    this.configuration.SectorAngle = configuration.SectorAngle;
                }
                else
                    return false;

                //rx options
                if (this.SetReceiverOptions(configuration.ResolutionChoice, (int)configuration.TargetRange, (int)configuration.VOS, out int actualRange, out int actualResolution))
                {
                    // ResolutionChoice is sent as the range-cell count, and TargetRange and VOS
                    // are truncated to int. The device replies with the range and resolution it
                    // actually set, and both are cached next to the requested values.
                    this.configuration.ResolutionChoice = configuration.ResolutionChoice;
                    this.configuration.SelectedRangeIndex = configuration.SelectedRangeIndex;
                    this.configuration.VOS = configuration.VOS;
                    this.configuration.ActualRange = actualRange;
                    this.configuration.ActualResolution = actualResolution;
                }
                else
                    return false;

                //transmit options
                this.configuration.TransmitFrequency = configuration.TransmitFrequency;
                // These fields need no device command. Transmit reads PulseLength and
                // GetImagingData reads FlipData from the cache when they run.
                this.configuration.PulseLength = configuration.PulseLength;
                this.configuration.FlipData = configuration.FlipData;

                return true;
            }
            else
            {
                // Set by each device write that succeeds, so a single FPGA reset at the end covers
                // all the changes made in this call.
                bool fpgaReset = false;
                // we have to update certain settings individually

                //TVG
                if (this.configuration.TVGPower != configuration.TVGPower ||
                   this.configuration.TVGRange != configuration.TVGRange ||
                   this.configuration.TVGGain != configuration.TVGGain)
                {
                    double RangeResFixedAt96RCells = (configuration.TVGRange / 1500.0 * 2.0) / 256.0;

                    // A change to any of the three TVG fields resends the gain command, which
                    // carries the power and gain bytes together. TVGRange itself is not part of
                    // that command.
                    if (this.SetReceiverGain((byte)(100-configuration.TVGPower), (byte)configuration.TVGGain))
                        fpgaReset = true;
                    else
                        return false;
                                        
                    // The values are cached only after the gain command is acknowledged. A refusal
                    // returns above with the old values kept, so the next call sees the difference
                    // again and retries.
                    this.configuration.TVGPower = configuration.TVGPower;
                    this.configuration.TVGRange = configuration.TVGRange;
                    this.configuration.TVGGain = configuration.TVGGain;
                }

                //Sector Angle
                if (this.configuration.SectorAngle != configuration.SectorAngle)
                {
                    // The stored radians are compared exactly, so any floating-point difference
                    // triggers a resend.
                    if (this.SetReceiverAngle((int)(configuration.SectorAngle / Math.PI * 180.0)))
                        this.configuration.SectorAngle = configuration.SectorAngle;
                    else
                        return false;
                }

                // Screen Resolution
                if (this.configuration.ResolutionChoice != configuration.ResolutionChoice ||
                    this.configuration.SelectedRangeIndex != configuration.SelectedRangeIndex ||
                    this.configuration.VOS != configuration.VOS)
                {
                    // A change to the resolution, the range index or VOS resends all receiver
                    // options. TargetRange is the value sent, while SelectedRangeIndex is only
                    // compared and cached.
                    if (this.SetReceiverOptions(configuration.ResolutionChoice, (int)configuration.TargetRange, (int)configuration.VOS, out int actualRange, out int actualResolution))
                    {
                        this.configuration.ResolutionChoice = configuration.ResolutionChoice;
                        this.configuration.SelectedRangeIndex = configuration.SelectedRangeIndex;
                        this.configuration.VOS = configuration.VOS;
                        this.configuration.ActualRange = actualRange;
                        this.configuration.ActualResolution = actualResolution;
                        fpgaReset = true;
                        // Runs on the incoming configuration, given the range the unit returned, before
                        // the power comparison below, so any change it makes to TxPower is compared and
                        // sent in this same call.
                        configuration.ActualRange = actualRange;
                        configuration.ActualResolution = actualResolution;
                        if (configuration.AutoPower)
                            configuration.AutoConfigurePower();
                    }
                    else
                        return false;
                }

                //Power
                if (this.configuration.TxPower != configuration.TxPower)
                {
                    // Compared after any auto-power adjustment above. A successful write also
                    // updates the cached TxPower inside SetTransmitPower.
                    if (this.SetTransmitPower(configuration.TxPower))
                        fpgaReset = true;
                    else
                        return false;
                }

                // Frequency, pulse length and flip exist only in the cache and never set
                // fpgaReset.
                if (this.configuration.TransmitFrequency != configuration.TransmitFrequency)
                {
                    this.configuration.TransmitFrequency = configuration.TransmitFrequency;
                }

                if (this.configuration.PulseLength != configuration.PulseLength)
                {
                    this.configuration.PulseLength = configuration.PulseLength;
                }
                // Flip Data
                if (this.configuration.FlipData != configuration.FlipData)
                {
                    this.configuration.FlipData = configuration.FlipData;
                }

                // One FPGA reset covers every write made above. Nothing is reset when only the
                // cache-only fields changed.
                if (fpgaReset)
                    this.SetFPGAPowerAndReset();

                return true;
            }
        }

        /// <summary>
        /// Sets the FPGA power and resets the firmware (MESR command).
        /// The device answers "SR" on success.
        /// </summary>
        /// <returns></returns>
        private bool SetFPGAPowerAndReset()
        {
            bool ok = false;
            // Ten-byte command: the 0x4D 0x45 prefix, two code letters and six zero spares.
            // SetFPGAPowerAndResetTest and SetFPGAPowerAndResetImmediate send the same bytes.
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x53,    //S
                0x52,    //R
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            // Holding CommandLockObject keeps this send paired with its reply, so a command from
            // another thread cannot interleave.
            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Success needs an 8-byte reply starting with S R. A failed send, a null reply
                    // or a reply of any other length leaves ok false.
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x53) &&    // S
                        (result[1] == 0x52))     // R
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }
        /// <summary>
        /// Sends the MESR command and returns the temperature and core voltage data along with the response.
        /// Temperature = (ADC * 503.975 / 4096) - 273.15
        /// Vccint/Vccaux = (ADC / 4096) * 3V
        /// </summary>
        /// <param name="Temperature">FPGA Die Temperature</param>
        /// <param name="Vccint">Logic Voltage (~0.95V)</param>
        /// <param name="Vccaux">Auxillary Core Voltage (~1.80V)</param>
        /// <returns>reply == ok</returns>
        public bool SetFPGAPowerAndResetTest(out double Temperature, out double Vccint, out double Vccaux)
        {
            bool ok = false;
            // The outputs start at zero so they have defined values when the send fails or the
            // reply length is wrong.
            Temperature = 0;
            Vccint = 0;
            Vccaux = 0;
            
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x53,    //S
                0x52,    //R
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // The measurements are decoded from any 8-byte reply, even when the S R echo
                    // is missing and the method returns false.
                    if ((result != null) && (result.Length == 8))
                    {
                        if ((result[0] == 0x53) &&    // S
                            (result[1] == 0x52))      // R
                        {
                            ok = true;
                        }

                        int tempBuffer, vcCintBuffer, vcAuxBuffer;
                        // Each reading is a big-endian 16-bit word whose upper 12 bits hold the
                        // value. Shifting right by 4 drops the low nibble.
                        tempBuffer = (result[2] << 8) | result[3];
                        vcCintBuffer = (result[4] << 8) | result[5];
                        vcAuxBuffer = (result[6] << 8) | result[7];
                        tempBuffer = tempBuffer >> 4;
                        vcCintBuffer = vcCintBuffer >> 4;
                        vcAuxBuffer = vcAuxBuffer >> 4;
                        // Example: bytes 0x9A 0x80 give 0x9A80 >> 4 = 2472, and 2472 * 503.975 /
                        // 4096 − 273.15 ≈ 31.01.
                        Temperature = (tempBuffer * 503.975 / 4096) - 273.15;
                        // Example: a 12-bit value of 1297 gives 1297 / 4096 * 3 ≈ 0.95. The double
                        // cast keeps the division from truncating to 0.
                        Vccint = ((double)vcCintBuffer /4096) * 3;
                        Vccaux = ((double)vcAuxBuffer / 4096) * 3;

                    }
                }
            }

            return ok;
        }
        /// <summary>
        /// Sets the FPGA power and reset immediately. Called when no response from GQ is required.
        /// </summary>
        private void SetFPGAPowerAndResetImmediate()
        {
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x53,    //S
                0x52,    //R
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            // Sent without taking CommandLockObject and without waiting for or checking a reply.
            commInterface.SendImmediateCommand(command);
        }

        /// <summary>
        /// Reads the firmware version and serial number.
        /// </summary>
        /// <param name="FirmwareVersion"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool GetFirmwareVersion(out string FirmwareVersion, out ushort serialNumber)
        {
            bool ok = false;

            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x53,    //S
                0x56,    //V
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // A 10-byte reply is accepted without an echo check. Byte 0 is skipped, bytes
                    // 1–7 are read as seven ASCII characters, and bytes 8–9 form a big-endian
                    // serial number, so 0x01 0x2C gives 300.
                    if (result.Length == 10)
                    {
                        ok = true;
                        FirmwareVersion = System.Text.Encoding.ASCII.GetString(result, 1, 7);
                        serialNumber = (ushort)((result[8] << 8) | result[9]);
                    }
                    else
                    {
                        // Both out parameters must be assigned on every path. Null and 0 mark a
                        // failed read.
                        FirmwareVersion = null;
                        serialNumber = 0;
                    }
                }
                else
                {
                    FirmwareVersion = null;
                    serialNumber = 0;
                }
            }

            return ok;
        }

        /// <summary>
        /// Sets the transmit power as a percentage.
        /// </summary>
        /// <param name="TransmitPower">The transmit power.</param>
        /// <returns></returns>
        private bool SetTransmitPower(byte TransmitPower)
        {
            bool ok = false;
            // Clamped because the value is a percentage, so a requested 150 is sent as 100.
            if (TransmitPower > 100)
                TransmitPower = 100;

            // Twelve bytes: the power value travels in byte 10, after the four code bytes and six
            // spares.
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x54,    //T
                0x50,    //P
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                TransmitPower,  //Actual Transmit
                0x00    //SPARE
            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if ((result != null) &&
                        (result.Length == 8))
                    {
                        // ok needs the T P echo, but the cached TxPower below is updated for any
                        // 8-byte reply. The cache holds the clamped value, not the requested one.
                        if ((result[0] == 0x54) &&    // T
                            (result[1] == 0x50))     // P
                        {
                            ok = true;
                        }

                        this.configuration.TxPower = TransmitPower;
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Transmits the pulse and returns the timestamp from the GQ clock,
        /// the temperature, the pitch and the roll.
        /// The time is sent as BCD digits (hours, minutes, seconds and fractions of a second).
        /// </summary>
        /// <returns></returns>
        public bool Transmit(out double time, out double temperature, out double pitch, out double roll)
        {
            bool ok = false;
            time = 0;
            temperature = 0;
            pitch = 0;
            roll = 0;

            //Set sensable limits for the pulse
            ushort pulseLegth = configuration.PulseLength;

            // Taken from the cached configuration, so it reflects the last UpdateSettings call. It
            // is clamped to 1–10000.
            if (pulseLegth < 1)
                pulseLegth = 1;
            if (pulseLegth > 10000)
                pulseLegth = 10000;

            // The pulse length is split big-endian into bytes 10–11. The 0x3F00 mask keeps bits
            // 8–13, which is enough for the clamped maximum 10000 = 0x2710 (high byte 0x27).
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x54,    //T
                0x54,    //T
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                (byte)((pulseLegth &  0x3F00) >> 8),    //Pulse length high
                (byte)(pulseLegth &  0x00FF)         //Pulse Length low

            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Any 16-byte reply is decoded. ok reflects only whether the T T echo is
                    // present.
                    if ((result != null) &&
                            (result.Length == 16))
                    {
                        if ((result[0] == 0x54) && // T
                            (result[1] == 0x54))   // T
                        {
                            ok = true;
                        }

                        //Convert time result into float value...
                        byte hour1 = (byte)((result[3] & 0xF0) >> 4);
                        // Bytes 3–7 hold packed BCD digits, high nibble first: hours, minutes and
                        // seconds, then four fractional-second digits.
                        byte hour0 = (byte)(result[3] & 0x0F);
                        byte minute1 = (byte)((result[4] & 0xF0) >> 4);
                        byte minute0 = (byte)(result[4] & 0x0F);
                        byte second1 = (byte)((result[5] & 0xF0) >> 4);
                        byte second0 = (byte)(result[5] & 0x0F);
                        byte tenths = (byte)((result[6] & 0xF0) >> 4);
                        byte hundredths = (byte)(result[6] & 0x0F);
                        byte thousandths = (byte)((result[7] & 0xF0) >> 4);
                        byte tenThousandths = (byte)(result[7] & 0x0F);

                        // Example: bytes 0x13 0x45 0x07 0x25 0x00 give 13*3600 + 45*60 + 7 + 0.2 +
                        // 0.05 = 49507.25 s.
                        time = (double)((hour1 * 10) + hour0) * 60 * 60; //Hours to seconds
                        time += (double)((minute1 * 10) + minute0) * 60;     //Minutes to seconds
                        time += (double)((second1 * 10) + second0 + (tenths / 10.0) + (hundredths / 100.0) +(thousandths/1000.0)+(tenThousandths/10000.0));  //seconds to seconds

                        // Byte 9 is taken as an unsigned whole number, and byte 8 is not read.
                        temperature = result[9];

                        int pitch_base10;
                        int roll_base10;

                        // Pitch and roll are big-endian 16-bit words. Subtracting 65536 from
                        // values above 32767 reinterprets them as two's complement.
                        pitch_base10 = (result[10] << 8) | result[11];
                        roll_base10 = (result[12] << 8) | result[13];

                        if (pitch_base10 > 32767)
                            pitch_base10 -= 65536;

                        if (roll_base10 > 32767)
                            roll_base10 -= 65536;

                        // 16384 maps to 180 degrees, so 0x1000 = 4096 gives 45°, and 0xF000 =
                        // 61440 becomes −4096 and gives −45°.
                        pitch = (((double)pitch_base10) / 16384.0) * (180.0);
                        roll = (((double)roll_base10) / 16384.0) * (180.0);
                    }
                }
            }

            return ok;
        }

        #endregion
        #region Private Functions
        #region Receiver

        /// <summary>
        /// Sets the receiver angle.
        /// </summary>
        /// <param name="Horiz_Sector">The sector angle in degrees.</param>
        /// <returns></returns>
        private bool SetReceiverAngle(int Horiz_Sector)
        {
            bool ok = false;
            byte[] command = new byte[12];

            byte h;
            // Only exactly 30, 60 or 90 degrees map to codes 0–2. Every other value, such as 0 or
            // 120, sends code 3.
            if (Horiz_Sector == 30)
                h = 0x00;
            else if(Horiz_Sector == 60)
                h = 0x01;
            else if (Horiz_Sector == 90)
                h = 0x02;
            else
                h = 0x03;
            

            command[0] = 0x4D;    //M
            command[1] = 0x45;    //E
            command[2] = 0x52;    //R
            command[3] = 0x41;    //A
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            command[10] = h;    //ActiveRxBeamwidth 
            command[11] = 0x00;    //SPARE

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Accepted only on an 8-byte reply echoing R A.
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x52) &&    // R
                        (result[1] == 0x41))      // A
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }
        /// <summary>
        /// Sends 48 shading values with 4 bytes each.
        /// </summary>
        /// <param name="shadeArray"></param>
        /// <returns></returns>
        private bool SetReceiverShading(int[] shadeArray)
        {
            bool ok = false;
            // 202 bytes = 10 header bytes + 48 values × 4 bytes. Only shadeArray[0..47] are read,
            // so the array must hold at least 48 entries.
            byte[] command = new byte[202];
            
            command[0] = 0x4D;    //M
            command[1] = 0x45;    //E
            command[2] = 0x52;    //R
            command[3] = 0x53;    //S
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0xC0;    //192 -- RCells
            command[9] = 0xC0;    //192 -- Sectors
           
            // Shift for 4 byte shading data
            for (int i = 0; i < 48;i++)
            {
                // Each value is written big-endian, so 2047 becomes 00 00 07 FF. Masking with the
                // uint 0xFF000000 promotes the expression to long, so a negative value still
                // yields its top byte.
                command[i * 4 + 10] = (byte)((shadeArray[i] & 0xFF000000) >> 24);
                command[i * 4 + 11] = (byte)((shadeArray[i] & 0x00FF0000) >> 16);
                command[i * 4 + 12] = (byte)((shadeArray[i] & 0x0000FF00) >> 8);
                command[i * 4 + 13] = (byte)(shadeArray[i] & 0x000000FF);
            }
            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x52) &&    // R
                        (result[1] == 0x53))      // S
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Sets the receiver gain. Parameters:
        /// </summary>
        /// <param name="PercentLOGCtrl">The percent logarithmic control.</param>
        /// <param name="MaxGainLevel">The maximum gain level.</param>
        /// <returns></returns>
        private bool SetReceiverGain(byte PercentLOGCtrl, byte MaxGainLevel)
        {
            bool ok = false;
            byte[] command = new byte[12];

            // Both bytes are clamped in place: log control to 100 and maximum gain to 80, so a
            // gain of 95 is sent as 80.
            if (PercentLOGCtrl > 100) PercentLOGCtrl = 100;
            if (MaxGainLevel > 80) MaxGainLevel = 80;

            command[0] = 0x4D;    //M
            command[1] = 0x45;    //E
            command[2] = 0x52;    //R
            command[3] = 0x47;    //G
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            // Byte 10 carries the log-control percentage and byte 11 the gain level.
            command[10] = PercentLOGCtrl;
            command[11] = MaxGainLevel;


            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x52) &&    // R
                        (result[1] == 0x47))      // G
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }
        /// <summary>
        /// Sets the receiver options.
        /// Capture range is limited to 2 - 100 meters, range cells to 100 - 1023
        /// and the speed of sound to 1375 - 1625 m/s.
        /// The device returns the actual range and resolution.
        /// </summary>
        /// <param name="RangeCells">The RCells.</param>
        /// <param name="CaptureRange">The Capture range.</param>
        /// <param name="VoS">The Speed of Sound.</param>
        /// <param name="ActualRange">The actual range.</param>
        /// <param name="ActualResolution">The actual resolution.</param>
        /// <returns></returns>
        private bool SetReceiverOptions(int RangeCells, int CaptureRange, int VoS, out int ActualRange, out int ActualResolution)
        {
            bool ok = false;
            
            // Each input is clamped before encoding, so out-of-range requests are narrowed without
            // an error. For example, RangeCells 50 becomes 100, CaptureRange 150 becomes 100, and
            // VoS 1500 is unchanged.
            if (RangeCells < 100)
                RangeCells = 100;
            if (RangeCells > 1023)
                RangeCells = 1023;

            if (CaptureRange < 2)
                CaptureRange = 2;
            if (CaptureRange > 100)
                CaptureRange = 100;

            if (VoS < 1375)
                VoS = 1375;
            if (VoS > 1625)
                VoS = 1625;

            byte[] command = new byte[16];

            command[0] = 0x4D;    //M
            command[1] = 0x45;    // E
            command[2] = 0x52;    // R
            command[3] = 0x4F;    // O
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            // After clamping, CaptureRange fits in one byte. RangeCells needs 10 bits (mask 0x0300
            // keeps bits 8–9) and VoS needs 11 bits (mask 0x0700).
            command[10] = (byte)(CaptureRange);       //Capture Range in meters
            command[11] = (byte)((RangeCells & 0x0300) >> 8);   //Range Cells (high byte)
            command[12] = (byte)(RangeCells & 0x00FF);          //Range Cells (low byte)
            // Example: VoS 1500 = 0x5DC gives bytes 0x05 0xDC, and RangeCells 512 = 0x200 gives
            // 0x02 0x00.
            command[13] = (byte)((VoS & 0x0700) >> 8);  //Speed of sound (high bit)
            command[14] = (byte)(VoS & 0x00FF);         //Speed of sound (low bit)
            command[15] = 0;

            // Both outputs stay 0 unless the R O echo arrives, so callers see 0 after any failure.
            ActualRange = 0;
            ActualResolution = 0;

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x52) &&    // R
                        (result[1] == 0x4F))      // O
                    {
                        ok = true;
                        // The reply carries the device's actual range and resolution as big-endian
                        // 16-bit words in bytes 2–5.
                        ActualRange = (ushort)((result[2] << 8) | result[3]);      
                        ActualResolution = (ushort)((result[4] << 8) | result[5]); 
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Calculates the possible range and resolution the same way as the FPGA/MPU.
        /// </summary>
        /// <param name="RequiredRange"></param>
        /// <param name="Resolution"></param>
        /// <param name="VoS"></param>
        /// <param name="ResolutionPossible"></param>
        /// <param name="RangePossible"></param>
        /// <returns></returns>
        private static bool CalculateRangeAndResolution(int RequiredRange, int Resolution, double VoS, ref int ResolutionPossible, ref double RangePossible)
        {
            // OK is never changed, so the method returns true. The computed values go out through
            // the ref parameters.
            bool OK = true;
            int rcell = Resolution;
            int r_max = RequiredRange;
            int VoS_copy = (int)VoS;
            int resolutionDesired, r_cell;

            // Uses the same clamps as SetReceiverOptions: resolution 100–1023, range 2–100 and VoS
            // 1375–1625, with VoS truncated to int first.
            if (rcell < 100)
                resolutionDesired = 100;
            else if (rcell > 1023)
                resolutionDesired = 1023;
            else
                resolutionDesired = rcell;

            if (r_max < 2) r_max = 2;
            if (r_max > 100) r_max = 100;
            if (VoS_copy < 1375) VoS_copy = 1375;
            if (VoS_copy > 1625) VoS_copy = 1625;

            // Multiplies the rounded 131072 / resolution by the range and by the rounded 6.5536e6
            // / VoS, then divides by 262144 and rounds. Example with 500 cells, 50 and 1500: 262 ×
            // 50 × 4369 / 262144 ≈ 218.33, which rounds to 218.
            r_cell = (int)System.Math.Round((double)((int)System.Math.Round(131072.0 / resolutionDesired, 0) * r_max * (int)System.Math.Round((6.5536e6 / (double)VoS_copy), 0)) / 262144.0, 0);

            // The result is then held between 10 and 512.
            if (r_cell < 10)
                r_cell = 10;

            if (r_cell > 512)
                r_cell = 512;

            // For r_cell 218, Ts = 436 × 60 / 196608000 ≈ 1.3306e-4. Then MPU_r_req = round(100 /
            // 1500 / Ts) = round(501.04) = 501, and the range back out is 501 × Ts × 1500 / 2 ≈
            // 49.996.
            double Ts = ((double)(r_cell << 1) * 60.0) / 196608000;
            int MPU_r_req = (int)System.Math.Round((double)(r_max * 2) / (double)VoS_copy / Ts, 0);
            double MPU_ActualRangeCalc = ((double)MPU_r_req * Ts * VoS_copy) / 2.0;

            // ResolutionPossible is the recomputed count (501 in that example), not the clamped
            // request. RangePossible is rounded to a whole number (50) before being stored in the
            // double.
            ResolutionPossible = MPU_r_req;
            RangePossible = (int)System.Math.Round(MPU_ActualRangeCalc, 0);

            return OK;
        }
        #endregion
        #endregion

        /// <summary>
        /// MPU_CPU_Reset Function is to give a hard reset to the electronics assembly without opening the instrument. 
        /// The instrument will jump to application after reset.
        /// </summary>
        /// <returns>reply == ok</returns>
        private bool MPU_CPU_Reset()
        {
            bool ok = false;

            // Same ten-byte layout as the FPGA reset but with the M R code. Success requires an
            // 8-byte reply echoing M R.
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x4D,    //M
                0x52,    //R
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x4D) &&    // M
                        (result[1] == 0x52))     // R
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }


#region Filtering

        /// <summary>
        /// Loads 128 FIR coefficients for the selected channel, 4 bytes each, lowest byte first.
        /// </summary>
        /// <param name="channel">Channel</param>
        /// <param name="coeffArray">128 coefficients</param>
        /// <returns></returns>
        public bool LoadFIRCoeffs(byte channel, double[] coeffArray)
        {
            // Starts true and is cleared on a failed send or on a reply that is not 8 bytes long.
            // The reply contents are not examined.
            bool ok = true;

            // 522 bytes = 10 header bytes + 128 coefficients × 4 bytes, so coeffArray must hold at
            // least 128 values.
            byte[] command = new byte[522];

            command[0] = 0x4D;  //M
            command[1] = 0x45;  //E
            command[2] = 0x05;  //Set filtering
            command[3] = 0x00;  //SPARE
            command[4] = 0x00;  //SPARE
            command[5] = channel; //Channel select
            command[6] = 0x00;  //SPARE
            command[7] = 0x00;  //SPARE
            command[8] = 0x00;  //SPARE
            command[9] = 0xC2;  //FIR selection, 128 taps

            for (int i = 0; i < 128; i++)
            {
                // Each coefficient is truncated to int and written little-endian, the opposite
                // byte order to SetReceiverShading. For example, −2 becomes FE FF FF FF.
                command[i * 4 + 10] = (byte)((int)coeffArray[i] & 0xFF);
                command[i * 4 + 11] = (byte)(((int)coeffArray[i] & 0xFF00) >> 8);
                command[i * 4 + 12] = (byte)(((int)coeffArray[i] & 0xFF0000) >> 16);
                command[i * 4 + 13] = (byte)(((int)coeffArray[i] & 0xFF000000) >> 24);
            }

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if (result.Length != 8)
                        ok = false;
                }
                else
                    ok = false;
            }

            return ok;
        }
#endregion

#region Cali Tests - XMIT FIRs
        /// <summary>
        /// Sets the power test.
        /// [4D45515100000000] [0001] [0002] [0000] = Motor Power > Motor and Transmit
        /// </summary>
        /// <param name="MotorPowerUp"></param>
        /// <param name="TransmitPowerUp"></param>
        /// <returns></returns>
        public bool SetPowerTest(int MotorPowerUp, int TransmitPowerUp)
        {
            bool ok = false;

            byte[] command = new byte[16];

            byte power = 0x00;
            // Only the value 1 sets a flag: bit 0 for the motor and bit 1 for transmit. So (1, 1)
            // sends 0x03 and (1, 2) sends 0x01.
            if (MotorPowerUp == 1)
                power = (byte)(power | 0x01);
            if (TransmitPowerUp == 1)
                power = (byte)(power | 0x02);

            command[0] = 0x4D;    //M
            command[1] = 0x45;    // E
            command[2] = 0x51;    // Q
            command[3] = 0x51;    // Q
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            command[10] = power;    //Power flags

            command[11] = 0x00;    //SPARE
            command[12] = 0x00;    //SPARE
            command[13] = 0x00;    //SPARE
            command[14] = 0x00;    //SPARE
            command[15] = 0x00;    //SPARE

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Accepted only on an 8-byte reply echoing Q Q.
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x51) &&    // Q
                        (result[1] == 0x51))      // Q
                    {
                        ok = true;
                    }
                }
            }

            return ok;
        }
        
        /// <summary>
        /// Captures ADC data and returns deserialized channel data.
        /// </summary>
        /// <param name="DataSelect">The data select = 0x00, all 4 channels</param>
        /// <param name="ADC_Result">The ADC result.</param>
        /// <returns></returns>
        public bool CaptureADCSampleData(byte DataSelect, out int []  [] ADC_Result)
        {
            bool ok = false;
            byte[] result;
            // The four 512-sample rows are allocated up front, so callers always get a 4×512
            // array, left zero where a packet failed.
            int packetsCounter = 4;  //4 channels of 512 samples
            ADC_Result = new int [packetsCounter][];

            for (int i = 0; i < packetsCounter; i++)
            {
                ADC_Result[i] = new int[512];
            }

            byte[] command = new byte[10];
            command[0] = 0x4D;  //M
            command[1] = 0x45;  //E
            command[2] = 0x41;  //A
            command[3] = 0x44;  //D
            command[4] = 0x00;  //SPARE
            command[5] = 0x00;  //SPARE
            command[6] = 0x00;  //SPARE
            command[7] = 0x00;  //SPARE
            command[8] = 0x00;  //SPARE
            command[9] = DataSelect;  //Data select

            int failed = 0;

            lock (commInterface.CommandLockObject)
            {
                byte[] Command_result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out Command_result) == CommResult.Success)
                {
                    // The 8-byte reply is only an acknowledgment. The samples follow as four
                    // packets, read under the same lock so no other command can take them.
                    if (Command_result.Length == 8)
                    {
                        for (int i = 0; i < packetsCounter; i++)
                        {
                            TalmeLor.CommResult received = CommResult.InvalidCommand;

                            try
                            {
                                // Each packet waits up to 500 ms and must be exactly 1026 bytes: 2
                                // leading bytes plus 512 two-byte samples. A null packet throws on
                                // the length check and returns false at once.
                                received = commInterface.ReceivePacket(500, out result);
                               
                                if (result.Length != 1026)
                                    received = CommResult.InvalidCommand;
                            }
                            catch (NullReferenceException)
                            { return false; }

                            // A missing or wrong-length packet is counted as a failure, but the
                            // loop still reads the remaining channels, so each later packet keeps
                            // its own row.
                            if (received == CommResult.Success)
                            {
                                //Deserialize Packet.
                                //Each sample is two bytes, high byte first, starting at byte 2.
                                for (int j = 0; j < 512; j++)
                                {
                                    // Example: bytes 0x01 0x2C at offsets 2 and 3 give sample 0 =
                                    // 300.
                                    ADC_Result[i][j] = (((result[2 + (j * 2)]) << 8) | (result[3 + (j * 2)]));
                                }
                            }
                            else
                            {
                                failed++;
                            }
                        }
                    }
                    else
                        failed++;
                }
                else
                    failed++;
            }

            // ok is true only when the acknowledgment and all four packets succeeded.
            if (failed == 0)
                ok = true;

            return ok;
        }


        //CHARACTERIZATION
        /// <summary>
        /// Transmits the pulse, but does not return data
        /// This transmits and receive "Image Band" Data.
        /// </summary>
        /// <param name="pulseLength">The pulse length.</param>
        /// <param name="Channel_Select">The channel, 0 - 3.</param>
        /// <returns></returns>
        public bool TransmitTest(ushort pulseLength, int Channel_Select)
        {
            bool ok = false;

            if (pulseLength < 1)
                pulseLength = 1;
            if (pulseLength > 10000)
                pulseLength = 10000;

            byte channelselectfixed;
            // Channels 0–2 map to the one-hot bits 0x1, 0x2 and 0x4. Any other value, including a
            // negative one, selects 0x8.
            if (Channel_Select == 0)
                channelselectfixed = 0x1;
            else if (Channel_Select == 1)
                channelselectfixed = 0x2;
            else if (Channel_Select == 2)
                channelselectfixed = 0x4;
            else
                channelselectfixed = 0x8;

            double Frequency0 = 280 / 1000.0;
            double Frequency1 = 265 / 1000.0;
            double Frequency2 = 250 / 1000.0;
            double Frequency3 = 235 / 1000.0;
            
            // Each constant is pulseLength divided by a per-channel factor, then rounded. For
            // example, pulseLength 100 gives 357, 377, 400 and 426.
            int Freq0Constant = (int)System.Math.Round((pulseLength / Frequency0),0);
            int Freq1Constant = (int)System.Math.Round((pulseLength / Frequency1),0);
            int Freq2Constant = (int)System.Math.Round((pulseLength / Frequency2),0);
            int Freq3Constant = (int)System.Math.Round((pulseLength / Frequency3),0);
            byte[] command = new byte[20];

            command[0] = 0x4D;    //M
            command[1] = 0x45;    //E
            command[2] = 0x54;    //T
            command[3] = 0x54;    //T
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            // The constants are sent big-endian with a full 0xFF00 mask. At the clamped maximum of
            // 10000, the channel-3 value is 42553, which still fits in 16 bits.
            command[10] = (byte)((Freq0Constant & 0xFF00) >> 8);    //Pulse length high
            command[11] = (byte)(Freq0Constant & 0x00FF);         //Pulse Length low
            command[12] = (byte)((Freq1Constant & 0xFF00) >> 8);    //Pulse length high
            command[13] = (byte)(Freq1Constant & 0x00FF);         //Pulse Length low
            command[14] = (byte)((Freq2Constant & 0xFF00) >> 8);    //Pulse length high
            command[15] = (byte)(Freq2Constant & 0x00FF);         //Pulse Length low
            command[16] = (byte)((Freq3Constant & 0xFF00) >> 8);    //Pulse length high
            command[17] = (byte)(Freq3Constant & 0x00FF);         //Pulse Length low
            command[18] = channelselectfixed;                     //Channel select

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Expects the same 16-byte T T reply as Transmit, but decodes no time or
                    // attitude.
                    if ((result != null) &&
                        (result.Length == 16) &&
                        (result[0] == 0x54) && // T
                        (result[1] == 0x54))   // T
                    {
                        ok = true;
                    }
                }
            }


            return ok;
        }

        /// <summary>
        /// Receives test imaging packets for the four channels.
        /// </summary>
        public bool GetImagingTest(byte[] dataA, byte[] dataB, byte[] dataC, byte[] dataD, int rangeCells)
        {
            bool ok = false;
            int failed = 0;
            int receivedPackets = 0;
            // Packets are 602 bytes: 2 leading bytes, then 100 groups of 6 bytes. Bytes 2–3 give
            // the starting cell number, and bytes 4–7 of each group give one byte each for A, B, C
            // and D.
            int packetLength = 100 * 6 + 2;
            // Reading stops after 10 good packets, or when more than 1 second has passed since the
            // timer was created. Time is checked after each receive, and each receive can wait 500
            // ms.
            int packetCount = 10;
            Timer timer = new Timer();
            byte[] result;

            while (receivedPackets < packetCount)
            {
                CommResult received = CommResult.InvalidCommand;

                try
                {
                    received = commInterface.ReceivePacket(500, out result);

                    if (result.Length != packetLength)
                        received = CommResult.InvalidCommand;
                    else if (received == CommResult.Success)
                        receivedPackets++;
                }
                catch (NullReferenceException)
                { return false; }

                if (received == CommResult.Success)
                {
                    // Entry i of the packet lands at index cellNumber + i in each array, so
                    // cellNumber 200 fills indexes 200–299. Indexes past an array's end are
                    // dropped, so the four arrays may differ in length.
                    int cellNumber = ((result[2] << 8) | result[3]);

                    for (int i = 0; i < 100; i++)
                    {
                        int index = cellNumber + i;
                        if (index < dataA.Length)
                            dataA[index] = result[i * 6 + 4];
                        if (index < dataB.Length)
                            dataB[index] = result[i * 6 + 5];
                        if (index < dataC.Length)
                            dataC[index] = result[i * 6 + 6];
                        if (index < dataD.Length)
                            dataD[index] = result[i * 6 + 7];
                    }
                }

                double timeSeconds = 0;
                timer.GetElapsedSeconds(ref timeSeconds);
                if (timeSeconds > 1.0)
                    break;
            }


            if (failed == 0)
                ok = true;

            return ok;
        }

        /// <summary>
        /// Gets the imaging data. Each packet holds 4 range cells of 192 bytes,
        /// each preceded by its cell number.
        /// </summary>
        /// <param name="imagingData">The data.</param>
        /// <param name="rangeCells">The range cells.</param>
        /// <param name="sectors">The sectors.</param>
        /// <returns></returns>
        public bool GetImagingData(byte[] imagingData, int rangeCells, int sectors)
        {
            bool ok = false;
            int failed = 0;
            int receivedPackets = 0;

            // One packet per 4 range cells, rounded up, so 258 cells need 64 + 1 = 65 packets.
            int packetCount = rangeCells / 4;
            if (rangeCells % 4 > 0)
                packetCount++;

            int sectorBytes = 192;
            // The expected length is computed from sectors, while each block is copied as a fixed
            // 192 bytes. The two agree when sectors is 192, which gives 778-byte packets.
            int packetLength = (sectors + 2) * 4 + 2;
            Timer timer = new Timer();
            byte[] result;

            while (receivedPackets < packetCount)
            {
                CommResult received = CommResult.InvalidCommand;

                try
                {
                    received = commInterface.ReceivePacket(500, out result);

                    if (result.Length != packetLength)
                        received = CommResult.InvalidCommand;
                    else if (received == CommResult.Success)
                        receivedPackets++;
                }
                catch (NullReferenceException)
                { return false; }

                if (received == CommResult.Success)
                {
                    bool lastCell = false;

                    for (int block = 0; block < 4; block++)
                    {
                        // Block k starts at byte 2 + k × 194, with a big-endian cell number
                        // followed by 192 data bytes. For example, block 2 begins at byte 390 and
                        // its data at byte 392.
                        int offset = 2 + block * (sectorBytes + 2);
                        int cellNumber = (result[offset] << 8) | result[offset + 1];

                        // Valid cells are copied to row cellNumber, so packets may arrive in any
                        // order and a repeated cell overwrites its row. imagingData must hold
                        // rangeCells × sectors bytes.
                        if (cellNumber >= 0 && cellNumber < rangeCells)
                            Buffer.BlockCopy(result, offset + 2, imagingData, cellNumber * sectors, sectorBytes);

                        // Seeing the last cell ends the whole read even if earlier packets were
                        // lost. Rows that were never received keep whatever the caller's buffer
                        // held.
                        if (cellNumber == rangeCells - 1)
                        {
                            lastCell = true;
                            break;
                        }
                    }

                    if (lastCell)
                        break;
                }

                double timeSeconds = 0;
                timer.GetElapsedSeconds(ref timeSeconds);
                // The 1-second limit counts from the timer's creation and is checked only after
                // each receive, and each receive can wait up to 500 ms.
                if (timeSeconds > 1.0)
                    break;
            }

            if (failed == 0)
                ok = true;

            // FlipData comes from the cached configuration. Each row of sectors bytes is reversed
            // in place, so 1 2 3 becomes 3 2 1, and this includes rows that were not received.
            if (configuration.FlipData)
            {
                for (int cell = 0; cell < rangeCells; cell++)
                {
                    Array.Reverse(imagingData, cell * sectors, sectors);
                }
            }

            return ok;
        }

        /// <summary>
        /// Receives ADC or FIR SRAM debug data, 97 values per range cell and 4 cells per packet.
        /// </summary>
        /// <param name="Data">The data.</param>
        /// <param name="DebugRCells">The number of range cells.</param>
        /// <returns></returns>
        public bool Get_ADC_or_FIR_SRAM_Data(out ushort[] Data, int DebugRCells)
        {
            // Data holds 97 values per requested cell, so 10 cells allocate 970 entries.
            Data = new ushort[DebugRCells * 97];
            bool ok = false;
            int failed = 0;
            int receivedPackets = 0;

            // The packet count is rounded up per 4 cells and capped at 182, so at most 728 cells
            // are collected. For example, 10 cells need 3 packets.
            int packetCount = DebugRCells / 4;
            if (DebugRCells % 4 > 0)
                packetCount++;
            if (packetCount > 182)
                packetCount = 182;

            Timer timer = new Timer();
            int cellIndex = 0;
            byte[] result;

            while (receivedPackets < packetCount)
            {
                CommResult received = CommResult.InvalidCommand;

                try
                {
                    // Packet length is not checked here. The copy loop below stops at the end of
                    // the packet instead.
                    received = commInterface.ReceivePacket(500, out result);

                    if (received == CommResult.Success)
                        receivedPackets++;
                }
                catch (NullReferenceException)
                { return false; }

                if (received == CommResult.Success)
                {
                    int index = 2;
                    int offset = cellIndex * 97;
                    // Up to 388 = 4 × 97 big-endian words are read from byte 2 onward and written
                    // contiguously from cellIndex × 97. The loop stops early at the end of Data or
                    // of the packet.
                    for (int i = 0; i < 388; i++)
                    {
                        if (offset + i >= Data.Length || index + 1 >= result.Length)
                            break;
                        Data[offset + i] = (ushort)((result[index] << 8) | result[index + 1]);
                        index += 2;
                    }
                    // cellIndex advances only on a successful packet, so data is placed by arrival
                    // order rather than by any cell number in the packet.
                    cellIndex += 4;
                }
                else
                    Timer.Wait(1);

                double timeSeconds = 0;
                timer.GetElapsedSeconds(ref timeSeconds);
                // Ends the read once more than 1 second has passed, measured after each receive
                // attempt or 1 ms wait.
                if (timeSeconds > 1.0)
                    break;
            }

            if (failed == 0)
                ok = true;

            return ok;
        }

        /// <summary>
        /// Gets the imaging data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool GetImagingData(out byte[] data)
        {
            // Fixed size: 100 cells × 1000 sectors = 100000 bytes, with one cell per packet.
            int cells = 0x64; // 100 cells
            int sectors = 0x3E8; // 1000 sectors

            data = new byte[sectors * cells];

            int cellsExpected = cells;
            int received = 0;
            // Each packet is 1012 bytes: a 12-byte header, then 1000 bytes copied to row
            // cellNumber.
            int packetLength = sectors + 12; // 1000 bytes + 12 header bytes
            
            // The whole receive loop holds CommandLockObject, so other commands wait until it
            // finishes, which can take up to the 15-second limit.
            lock (commInterface.CommandLockObject)
            {
                Timer timer = new Timer();

                while (received < cellsExpected)
                {
                    CommResult result = CommResult.InvalidCommand;
                    byte[] pkt;
                    try
                    {
                        result = commInterface.ReceivePacket(500, out pkt);

                        if (pkt.Length != packetLength)
                            result = CommResult.InvalidCommand;
                        else if (result == CommResult.Success)
                            received++;
                    }
                    catch (NullReferenceException)
                    { return false; }

                    if (result == CommResult.Success)
                    {
                        // Header layout: byte 2 is the packet number and bytes 3–4 a big-endian
                        // cell number. Next comes a 10-bit value built from byte 5 and the top two
                        // bits of byte 6; bytes 0x12 0xC0 give (18 << 2) | 3 = 75. BCD time
                        // follows in bytes 7–11.
                        byte packetNumber = pkt[2];
                        int cellNumber = (pkt[3] << 8) | pkt[4];
                        int CPS = (pkt[5] << 2) |(((pkt[6] & 0xC0) >> 6)); //10-bit CPS
                        byte hour1 = (byte)((pkt[7] & 0xF0) >> 4);
                        byte hour0 = (byte)(pkt[7] & 0x0F);
                        byte minute1 = (byte)((pkt[8] & 0xF0) >> 4);
                        byte minute0 = (byte)(pkt[8] & 0x0F);
                        byte second1 = (byte)((pkt[9] & 0xF0) >> 4);
                        byte second0 = (byte)(pkt[9] & 0x0F);
                        byte millisecond2 = (byte)((pkt[10] & 0xF0) >> 4);
                        byte millisecond1 = (byte)(pkt[10] & 0x0F);
                        byte millisecond0 = (byte)((pkt[11] & 0xF0) >> 4);
                        byte microsecond0 = (byte)(pkt[11] & 0x0F);
                        int hour = (byte)((hour1 * 10) + hour0);
                        int minute = (byte)((minute1 * 10) + minute0);
                        int second = (second1 * 10) + second0;
                        // The three packed millisecond digits combine as hundreds, tens and units,
                        // so digits 3, 4, 5 give 345.
                        int millisecond = (millisecond2 * 100) + (millisecond1 * 10) + millisecond0;
                        TimeSpan captureTime = new TimeSpan(0, hour, minute, second, millisecond);
                        DateTime startOfDay = DateTime.Today.Add(captureTime);

                        // Rows are filled by cellNumber, so packet order does not matter, and
                        // out-of-range numbers are dropped.
                        if (cellNumber >= 0 && cellNumber < cells)
                            Buffer.BlockCopy(pkt, 12, data, cellNumber * sectors, sectors);
                            
                    }

                    double timeSeconds = 0;
                    timer.GetElapsedSeconds(ref timeSeconds);
                    // The loop ends after 100 good packets or once more than 15 seconds have
                    // passed.
                    if (timeSeconds > 15)
                        break;
                }
            }

            return true;
        }

        public bool GetHeadSpeed(out int EncCountPerSecond)
        {
            bool ok = false;

            // The command bytes are the same as in GetFirmwareVersion. The count comes from bytes
            // 8–9 of the 10-byte reply, big-endian, so 0x01 0xF4 gives 500.
            byte[] command = new byte[]
            {
                0x4D,    //M
                0x45,    //E
                0x53,    //S
                0x56,    //V
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00,    //SPARE
                0x00    //SPARE
            };

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    if (result.Length == 10)
                    {
                        ok = true;
                        EncCountPerSecond = ((result[8] << 8)| result[9]);
                    }
                    else
                    {
                        EncCountPerSecond = 0;
                    }
                }
                else
                {
                    EncCountPerSecond = 0;
                }
            }

            return ok;
        }
        /// <summary>
        /// SetRotateOptions is the Rotator Drive Control Command.
        /// [M][E][W][O][6 x SPARE][Mode][Speed][0x01][3 x SPARE]
        /// </summary>
        /// <param name="Mode">Mode = manual=0; discrete=1; index=2; sweep=3 modes</param>
        /// <param name="Speed">Speed 0 (fastest)- 10(slowest)</param>
        /// <returns></returns>
        public bool SetRotateOptions(int Mode, int Speed)
        {
            bool ok = false;
            byte[] command = new byte[16];

            command[0] = 0x4D;    //M
            command[1] = 0x45;    // E
            command[2] = 0x57;    // W
            command[3] = 0x4F;    // O
            command[4] = 0x00;    //SPARE
            command[5] = 0x00;    //SPARE
            command[6] = 0x00;    //SPARE
            command[7] = 0x00;    //SPARE
            command[8] = 0x00;    //SPARE
            command[9] = 0x00;    //SPARE
            // Mode and Speed are truncated to their low byte without a range check, so 258 is sent
            // as 2.
            command[10] = (byte)Mode;      //Mode
            command[11] = (byte)Speed;          //Speed
            command[12] = 0x01;
            command[13] = 0x00;   //Spare (high bit)
            command[14] = 0x00;         //Spare (low bit)
            command[15] = 0x00;  //Spare

            lock (commInterface.CommandLockObject)
            {
                byte[] result;
                if (commInterface.SendCommand(command, idleTimeMilliseconds, out result) == CommResult.Success)
                {
                    // Accepted only on an 8-byte reply echoing W O.
                    if ((result != null) &&
                        (result.Length == 8) &&
                        (result[0] == 0x57) &&    // W
                        (result[1] == 0x4F))      // O
                    {
                        ok = true;
                    }
                }
            }
            return ok;
        }
#endregion
    }
}
