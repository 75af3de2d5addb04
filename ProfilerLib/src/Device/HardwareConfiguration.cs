/*
 * An empty class with no members, so instances carry no configuration data.
 */
namespace ProfilerLib.Device
{
    public class HardwareConfiguration
    {
    }
}
