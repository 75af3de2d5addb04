namespace ProfilerLib.Device
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Profiler device identification
    /// </summary>
    public class NetworkID : IEquatable<NetworkID>
    {
        /// <summary>
        /// Stays at DateTime.MinValue after the parameterless constructor until UpdatePollTime is
        /// called.
        /// </summary>
        private DateTime lastPollTime;

        /// <summary>
        /// Gets or sets the device serial number
        /// </summary>
        public ushort SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device MAC address
        /// </summary>
        public PhysicalAddress MACAddress{ get; set; }

        /// <summary>
        /// Gets or sets the device IP address
        /// </summary>
        public IPAddress DeviceIPAddress{ get; set; }

        /// <summary>
        /// Gets or sets the host IP address
        /// </summary>
        public IPAddress HostPCIPAddress { get; set; }                

        /// <summary>
        /// Gets or sets the device type code
        /// </summary>
        public DeviceType DeviceType{ get; set; }

        /// <summary>
        /// Flag to indicate if the device is currently operating
        /// </summary>
        public bool Connected { get; set; } = true;

        /// <summary>
        /// Gets the most recent polled time - set this by calling 
        /// UpdatePollTime()
        /// </summary>
        public DateTime LastPollTime
        {
            get { return this.lastPollTime; }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkID"/> struct
        /// </summary>
        public NetworkID()
        { }

        /// <summary>
        /// Initializes a new instance of the NetworkID struct.
        /// </summary>
        /// <param name="serialNumber">Device serial number.</param>
        /// <param name="macAddress">Device MAC address.</param>
        /// <param name="deviceIPAddress">Device IP Address.</param>
        /// <param name="hostPCIPAddress">Host PC IP Address (broadcast).</param>
        /// <param name="deviceType">Device type</param>
        public NetworkID(UInt16 serialNumber, PhysicalAddress macAddress, IPAddress deviceIPAddress, IPAddress hostPCIPAddress, DeviceType deviceType)
        {
            this.SerialNumber = serialNumber;
            this.MACAddress = macAddress;
            this.DeviceIPAddress = deviceIPAddress;
            this.HostPCIPAddress = hostPCIPAddress;
            this.DeviceType = deviceType;
            // The full constructor stamps the poll time, so a newly built identity starts as just
            // polled.
            this.UpdatePollTime();
        }

        /// <summary>
        /// Updates the device polled time
        /// </summary>
        public void UpdatePollTime()
        {
            // Local clock time, not UTC.
            this.lastPollTime = DateTime.Now;
        }

        /// <summary>
        /// Used to test for equality with another NetworkID.
        /// </summary>
        /// <param name="other">NetworkID to compare with the instance.</param>
        /// <returns>True of other is equal to this NetworkID.</returns>
        public bool Equals(NetworkID other)
        {
            // Identity is the serial number and MAC address only; IP addresses, type, connection
            // flag and poll time are ignored. Both other and MACAddress must be non-null.
            if (!this.SerialNumber.Equals(other.SerialNumber))
            {
                return false;
            }
            if (!this.MACAddress.Equals(other.MACAddress))
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            // Tab-separated. The host address and device type are not included, and
            // DeviceIPAddress must be non-null.
            return this.SerialNumber + "\t" + this.MACAddress.ToString() + "\t" + this.DeviceIPAddress.ToString() + 
                (this.Connected ? "\tConnected" : "\tDisconnected");
        }
    }
}
