namespace PostSharp.Patterns.Caching.Serializers
{
    /// <summary>
    /// Turns a cached value into bytes and back, for backends that store bytes.
    /// </summary>
    public interface ISerializer
    {
        /// <summary>
        /// Serializes a value (<c>null</c> gives an empty array).
        /// </summary>
        byte[] Serialize( object value );

        /// <summary>
        /// Deserializes a value (an empty or <c>null</c> array gives <c>null</c>).
        /// </summary>
        object Deserialize( byte[] array );
    }
}
