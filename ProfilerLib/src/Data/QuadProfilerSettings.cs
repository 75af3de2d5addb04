/*
 * Settings that write no bytes: SaveSize 0 matches Save writing nothing and returning true, so a
 * frame record holds no settings bytes between its timestamp and its scan direction.
 */
using MarineLib.Logger;

using System.IO;

namespace ProfilerLib.Data
{
    public class QuadProfilerSettings : IDataSettings
    {
        public int SaveSize
        {
            get
            {
                return 0;
            }
        }

        public bool Save(BinaryWriter bw)
        {
            return true;
        }
    }
}
