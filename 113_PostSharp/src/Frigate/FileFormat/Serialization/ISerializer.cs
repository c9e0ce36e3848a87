namespace PostSharp.Frigate.FileFormat.Serialization
{
    internal interface ISerializer<T>
    {
        /// <summary>
        /// Gets the type of serialization performed by the current serializer.
        /// </summary>
        SerializationType SerializationType { get; }

        /// <summary>
        /// Tries to serialize an instance to the binary writer.
        /// </summary>
        bool TryWrite( SerializationWriter writer, in T value );
    }
}
