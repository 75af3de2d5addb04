/*
 * Contract for settings that expose a SaveSize and write themselves to a BinaryWriter, reporting
 * success.
 */
using System.IO;

namespace ProfilerLib.Data
{
    public interface IDataSettings
    {
        int SaveSize { get; }

        bool Save(BinaryWriter bw);
    }
}
