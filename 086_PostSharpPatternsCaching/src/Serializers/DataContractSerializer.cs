using System;
using System.IO;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Caching.Serializers;

/// <summary>
/// An <see cref="T:PostSharp.Patterns.Caching.Serializers.ISerializer" /> based on the <see cref="T:System.Runtime.Serialization.NetDataContractSerializer" />.
/// The main difference w.r.t. <see cref="!:BinarySerializer" /> is that this class does not require classes
/// to be fully serializable. It however requires types to have at least a default public constructor.
/// </summary>
/// <remarks>
/// <para>Inherit from this class and override the <see cref="M:PostSharp.Patterns.Caching.Serializers.DataContractSerializer.CreateSerializer" />
/// to use another serializer from the <b>System.Runtime.Serialization</b> namespace.</para>
/// </remarks>
public class DataContractSerializer : ISerializer
{
    /// <remarks>
    /// <para>Overriding this method allows one to change the serializer used by this class (for instance, to one of the types in
    /// the <b>System.Runtime.Serialization</b> namespace).</para>
    /// </remarks>
    protected virtual XmlObjectSerializer CreateSerializer() => (XmlObjectSerializer) new NetDataContractSerializer();

    /// <inheritdoc />
    public byte[] Serialize(object? value)
    {
      if (value == null)
        return Array.Empty<byte>();
      XmlObjectSerializer serializer = this.CreateSerializer();
      using (MemoryStream memoryStream = new MemoryStream())
      {
        serializer.WriteObject((Stream) memoryStream, value);
        return memoryStream.ToArray();
      }
    }

    /// <inheritdoc />
    public object? Deserialize(byte[]? array)
    {
      if (array == null || array.Length == 0)
        return (object) null;
      XmlObjectSerializer serializer = this.CreateSerializer();
      using (MemoryStream memoryStream = new MemoryStream(array))
        return serializer.ReadObject((Stream) memoryStream);
    }
}
