/*
 * Serializer that converts a cached value to a byte array with BinaryFormatter and back. It uses
 * one formatter instance for the lifetime of the serializer, and null values and empty arrays
 * stand for each other.
 */
using PostSharp.Patterns.Utilities;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PostSharp.Patterns.Caching.Serializers;

[Obsolete("BinaryFormatter used by this class is considered dangerous. Use JsonCachingSerializer instead.", false)]
public sealed class BinarySerializer : ISerializer
{
    private readonly BinaryFormatter serializer = new BinaryFormatter();

    /// <inheritdoc />
    public byte[] Serialize(object? value)
    {
      // Null becomes an empty array, which Deserialize maps back to null.
      if (value == null)
        return ArrayHelper.Empty<byte>();
      using (MemoryStream memoryStream = new MemoryStream())
      {
        this.serializer.Serialize((Stream) memoryStream, value);
        return memoryStream.ToArray();
      }
    }

    /// <inheritdoc />
    public object? Deserialize(byte[]? array)
    {
      if (array == null || array.Length == 0)
        return (object) null;
      using (MemoryStream memoryStream = new MemoryStream(array))
        return this.serializer.Deserialize((Stream) memoryStream);
    }
}
