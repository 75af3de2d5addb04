/*
 * Decodes one fixed-layout ASCII telemetry packet from a pipe profiler into sensor readings held
 * as properties. ExtractFromDataPacket checks for a one-letter tag at each field's position and,
 * if it is there, parses the three hex characters that follow. A field that is absent or fails to
 * parse keeps its earlier value, and a parse failure writes a log line. On tall pipe profilers the
 * raw accelerometer axes are gathered first and turned into pitch, roll and orientation only at
 * the end.
 */
using System;
using System.Text;
using MarineLib;

namespace ProfilerLib.PipeProfiler
{
    public class SensorData
    {
        public UInt16 MotorPosition { get; set; }
        public Orientation Orientation { get; set; }
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public float Temperature { get; set; }
        public float Bearing { get; set; }
        public float Depth { get; set; }
        public float SupplyVoltage { get; set; }
        public double CablePayout { get; set; }

        /// <summary>
        /// dataPacket must hold at least 37 bytes, because the supply-voltage tag sits at index 33
        /// and its digits at 34 to 36; a shorter array throws IndexOutOfRangeException from the tag
        /// checks. uwuType and uwuFirmwareVersion choose between the tall-profiler accelerometer
        /// path and the per-axis pitch and roll path.
        /// </summary>
        public void ExtractFromDataPacket(byte[] dataPacket, UWUType uwuType, Version uwuFirmwareVersion)
        {
            bool isTallPipeProfiler = false;
            // Tall means a Profiler2512 with any firmware, or a Profiler1512 with firmware 3.0 or
            // newer; a 1512 on 2.x takes the older path.
            if (uwuType == UWUType.Profiler2512 || (uwuType == UWUType.Profiler1512 && uwuFirmwareVersion >= new Version(3, 0)))
                isTallPipeProfiler = true;

            // Any axis left unread stays 0 and still goes into the pitch and roll calculation at
            // the end.
            Double accelX = 0, accelY = 0, accelZ = 0;

            if (dataPacket[1] == 'm')
            {
                try
                {
                    // With three hex digits the value runs from 0 to 4095; for example, "1A0"
                    // gives 416.
                    MotorPosition = Convert.ToUInt16(Encoding.ASCII.GetString(dataPacket, 2, 3), 16);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Motor Position format exception");
                }
            }


            if (dataPacket[5] == 'p')
            {
                try
                {
                    if (isTallPipeProfiler)
                    {
                        Int16 accelData = Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 6, 3), 16);
                        // Reads the 3 hex digits as a 12-bit two's complement number with bit 11
                        // as the sign. "FFF" (4095) becomes -2048 + 2047 = -1, "800" becomes
                        // -2048, and "7FF" stays 2047.
                        if ((accelData & 0x0800) > 0)
                            accelData = (Int16)(-2048 + (accelData & 0x07FF));
                        else
                            accelData = (Int16)(accelData & 0x07FF);

                        accelX = accelData;
                    }
                    else
                    {
                        // The older path converts the raw reading to degrees through
                        // ProfilerDeviceHelper, then to radians by dividing by 180 and multiplying
                        // by pi.
                        Pitch = (float)(((ProfilerDeviceHelper.VoltsToDegrees(Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 6, 3), 16))) / 180.0) * Math.PI);
                    }
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Accelerometer X format exception");
                }
                catch (ArgumentException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Accelerometer X format exception");
                }
            }

            if (dataPacket[9] == 'r')
            {
                try
                {
                    if (isTallPipeProfiler)
                    {
                        Int16 accelData = Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 10, 3), 16);
                        if ((accelData & 0x0800) > 0)
                            accelData = (Int16)(-2048 + (accelData & 0x07FF));
                        else
                            accelData = (Int16)(accelData & 0x07FF);

                        accelY = accelData;

                    }
                    else
                        Roll = (float)(((ProfilerDeviceHelper.VoltsToDegrees(Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 10, 3), 16))) / 180.0) * Math.PI);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Accelerometer Y format exception");
                }
                catch (ArgumentException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Accelerometer Y format exception");
                }
            }

            if (dataPacket[13] == 't')
            {
                try
                {
                    // The value is scaled by 10, so "0FA" (250) gives 25.0.
                    Temperature = (Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 14, 3), 16) / 10.0f);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Temperature format exception");
                }
            }

            if (dataPacket[17] == 'g')
            {
                try
                {
                    // Bearing and depth are stored as the raw hex value with no scaling.
                    Bearing = Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 18, 3), 16);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Bearing format exception");
                }
            }
            if (dataPacket[21] == 'h')
            {
                try
                {
                    Depth = Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 22, 3), 16);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Depth format exception");
                }
            }

            if (dataPacket[25] == 'i')
            {
                // The Z axis is read only on tall profilers; on other units the 'i' field is
                // ignored.
                if (isTallPipeProfiler)
                {
                    try
                    {
                        Int16 accelData = Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 26, 3), 16);
                        if ((accelData & 0x0800) > 0)
                            accelData = (Int16)(-2048 + (accelData & 0x07FF));
                        else
                            accelData = (Int16)(accelData & 0x07FF);

                        accelZ = accelData;
                    }
                    catch (FormatException)
                    {
                        MarineLib.Logger.Logger.Instance.WriteLine("Accelerometer Z format exception");
                    }

                }
            }

            // Positions 29 to 32 are skipped. The voltage is scaled by 100, so "4B0" (1200) gives
            // 12.00.
            if (dataPacket[33] == 'v')
            {
                try
                {
                    SupplyVoltage = (Convert.ToInt16(Encoding.ASCII.GetString(dataPacket, 34, 3), 16) / 100.0f);
                }
                catch (FormatException)
                {
                    MarineLib.Logger.Logger.Instance.WriteLine("Supply Voltage format exception");
                }
            }

            if (isTallPipeProfiler)
            {
                double pitch, roll;
                MarineLib.Orientation orientation;

                // The axes are remapped per model before the shared calculation: the 2512 passes
                // (-Z, Y, -X) and other tall units pass (X, -Y, Z).
                if (uwuType == UWUType.Profiler2512)
                    Accelerometer.CalculateAccelerometerPitchRoll(-accelZ, accelY, -accelX, out pitch, out roll, out orientation);
                else
                    Accelerometer.CalculateAccelerometerPitchRoll(accelX, -accelY, accelZ, out pitch, out roll, out orientation);

                Orientation = orientation;
                Pitch = (float)pitch;
                Roll = (float)roll;
                // A NaN result from the calculation is replaced by 0, so callers always get a
                // number.
                if (float.IsNaN(Pitch))
                    Pitch = 0;
                if (float.IsNaN(Roll))
                    Roll = 0;
            }
            else
            {
                // Non-tall units always report BottomUp, since their path has no axis data to
                // derive orientation from.
                Orientation =Orientation.BottomUp;
            }
        }
    }
}
