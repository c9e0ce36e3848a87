namespace PostSharp.Reflection
{
    /// <summary>
    /// At build time, gives each reflection object (type, member) an index that the woven assembly resolves at run
    /// time through its <see cref="IMetadataDispenser"/>.
    /// </summary>
    public interface IMetadataEmitter
    {
        int GetMetadataIndex( object metadata );
    }

    /// <summary>
    /// Implemented by the woven assembly: gives back the reflection object of an index given by the
    /// <see cref="IMetadataEmitter"/>.
    /// </summary>
    public interface IMetadataDispenser
    {
        object GetMetadata( int index );
    }
}
