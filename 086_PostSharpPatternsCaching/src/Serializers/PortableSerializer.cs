using PostSharp.Patterns.Utilities;
using System.IO;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Caching.Serializers;

/// <summary>
/// An <see cref="T:PostSharp.Patterns.Caching.Serializers.ISerializer" /> based on <see cref="!:PortableFormatter" />.
/// This serializer is considered most effective, but does not necessarily support all serializable types.
/// </summary>
public sealed class PortableSerializer : ISerializer
{
    private readonly PortableFormatter serializer;

    /// <summary>Initializes a new instance of the <see cref="T:PostSharp.Patterns.Caching.Serializers.PortableSerializer" /> class.</summary>
    public PortableSerializer()
      : this((PortableFormatter) null)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="T:PostSharp.Patterns.Caching.Serializers.PortableSerializer" /> class.</summary>
    public PortableSerializer(PortableFormatter? serializer)
    {
      this.serializer = serializer ?? new PortableFormatter();
    }

    /// <inheritdoc />
    public byte[] Serialize(object? value)
    {
      if (value == null)
        return ArrayHelper.Empty<byte>();
      using (MemoryStream destination = new MemoryStream())
      {
        this.serializer.Serialize(value, (Stream) destination);
        return destination.ToArray();
      }
    }

    /// <inheritdoc />
    public object? Deserialize(byte[]? array)
    {
      if (array == null || array.Length == 0)
        return (object) null;
      using (MemoryStream source = new MemoryStream(array))
        return this.serializer.Deserialize((Stream) source);
    }
}
