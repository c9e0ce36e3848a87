namespace PostSharp.Extensibility
{
    /// <summary>
    /// Service of the weaver's project that turns the code element of a message (see
    /// <see cref="MessageLocation.CodeElement"/>) into a position in a source file.
    /// </summary>
    public interface IMessageLocationResolver : IService
    {
        /// <summary>
        /// Gets the source location of a code element, or <c>null</c> when it cannot be found.
        /// </summary>
        MessageLocation GetMessageLocation( object codeElement );
    }
}
