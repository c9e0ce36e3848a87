/*
 * Turns any value into a byte array and back with one BinaryFormatter, using a memory stream that
 * is disposed after each call.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PostSharp.Patterns.Caching.Backends.Redis
{
    public sealed class DefaultSerializer : ISerializer
    {
        public byte[] Serialize<T>(T value)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                this.formatter.Serialize(memory, value);
                // ToArray copies only the written bytes, not the stream's spare capacity.
                return memory.ToArray();
            }
        }

        public T Deserialize<T>(byte[] value)
        {
            using (MemoryStream memory = new MemoryStream(value))
                return (T) this.formatter.Deserialize(memory);
        }

        private readonly BinaryFormatter formatter = new BinaryFormatter();
    }
}
