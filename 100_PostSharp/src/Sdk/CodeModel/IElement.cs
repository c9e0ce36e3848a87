using PostSharp.Constraints;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An element of an assembly hierarchy, obeying to parent/children relationships.
    /// </summary>
    [InternalImplement]
    public interface IElement
    {
        /// <summary>
        /// Gets the <see cref="Domain"/> to which the current <see cref="IElement"/> belongs.
        /// </summary>
        Domain Domain { get; }

        /// <summary>
        /// Gets the parent of the current <see cref="IElement"/>.
        /// </summary>
        Element Parent { get; }

    }
}
