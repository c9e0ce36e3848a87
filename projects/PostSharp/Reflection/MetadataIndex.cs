namespace PostSharp.Reflection
{
    /// <summary>
    /// Gives, at build time, the index under which the weaver makes a type or member of the assembly being built
    /// available at run time (see <see cref="IMetadataDispenser"/>).
    /// </summary>
    public interface IMetadataEmitter
    {
        int GetMetadataIndex( object metadata );
    }

    /// <summary>
    /// Gives, at run time, the type or member of an index written at build time by an <see cref="IMetadataEmitter"/>;
    /// the weaver generates its implementation in the woven assembly.
    /// </summary>
    public interface IMetadataDispenser
    {
        object GetMetadata( int index );
    }
}
