using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PostSharp.Patterns.Caching.Serializers;

/// <summary>
/// An <see cref="T:PostSharp.Patterns.Caching.Serializers.ISerializer" /> based on System.Text.Json.
/// </summary>
public class JsonCachingSerializer : ISerializer
{
    private readonly JsonSerializerOptions _options;

    /// <summary>Initializes a new instance of the <see cref="T:PostSharp.Patterns.Caching.Serializers.JsonCachingSerializer" /> class.</summary>
    public JsonCachingSerializer(JsonSerializerOptions options = null)
    {
      this._options = options ?? new JsonSerializerOptions();
    }

    /// <inheritdoc />
    public byte[] Serialize(object? value)
    {
      if (value == null)
        return Array.Empty<byte>();
      using (MemoryStream memoryStream = new MemoryStream())
      {
        using (BinaryWriter binaryWriter = new BinaryWriter((Stream) memoryStream, Encoding.UTF8, true))
          binaryWriter.Write(this.GetTypeName(value.GetType()));
        using (Utf8JsonWriter utf8JsonWriter = new Utf8JsonWriter((Stream) memoryStream, new JsonWriterOptions()))
          JsonSerializer.Serialize(utf8JsonWriter, value, value.GetType(), this._options);
        return memoryStream.ToArray();
      }
    }

    /// <summary>
    /// Gets the serialized form of the type name of the cached value type.
    /// The serialized type name is read back by <see cref="M:ResolveTypeName(System.String)" /> during
    /// deserialization.
    /// </summary>
    /// <param name="type">The type embedded in the serialized buffer.</param>
    /// <returns>The serialized form of the type name of <paramref name="type" />.</returns>
    protected virtual string GetTypeName(Type type) => type.AssemblyQualifiedName;

    /// <summary>
    /// Gets the type corresponding to a serialized form of the type name of the cached value.
    /// This method allows to deserialize a buffer whose embedded type name was previously obtained with
    /// <see cref="M:GetTypeName(System.Type)" />.
    /// </summary>
    /// <param name="assemblyQualifiedTypeName">The serialized form of the type name.</param>
    /// <returns></returns>
    protected virtual Type ResolveTypeName(string assemblyQualifiedTypeName) => Type.GetType(assemblyQualifiedTypeName, true);

    /// <inheritdoc />
    public object? Deserialize(byte[]? array)
    {
      if (array == null || array.Length == 0)
        return (object) null;
      Type type;
      int num;
      using (MemoryStream input = new MemoryStream(array))
      {
        using (BinaryReader binaryReader = new BinaryReader((Stream) input, Encoding.UTF8, true))
          type = this.ResolveTypeName(binaryReader.ReadString());
        num = (int) input.Position;
      }
      Utf8JsonReader reader = new Utf8JsonReader(new ReadOnlySequence<byte>(array, num, array.Length - num), new JsonReaderOptions());
      return JsonSerializer.Deserialize(ref reader, type, this._options);
    }
}
