/*
 * Device details that serialize themselves; PSTFileSave writes them right after its file header.
 */
namespace ProfilerLib.Data
{
    public interface IDeviceInfo
    {
        void Save(System.IO.BinaryWriter bw);
    }
}
