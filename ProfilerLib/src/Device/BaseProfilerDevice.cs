namespace ProfilerLib.Device
{
    /// <summary>
    /// Profiler Base Device class.
    /// </summary>
    public class BaseProfilerDevice
    {
        /// <summary>
        /// Gets or sets device identification
        /// </summary>
        public NetworkID DeviceID
        {
            // Plain storage with no validation; a null identity is kept as given.
            get;
            set;
        }
    }
}
