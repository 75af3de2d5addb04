/*
 * Converts objects to and from BinaryFormatter bytes in memory. Client uses it for every message
 * payload, so both ends need the same serializable types. DeSerialize reads one object from the
 * start of the array.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MarineLib.Network
{
    /// <summary>
    /// Turns [Serializable] objects into bytes for the wire and back.
    /// </summary>
    public static class Serializer
    {
        public static byte[] Serialize(object obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static object DeSerialize(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
