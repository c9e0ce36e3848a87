using PostSharp.Constraints;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An element of reflection model.
    /// </summary>
    [InternalImplement]
    public interface IElement
    {
        /// <summary>
        /// Gets the <see cref="Domain"/> for which the current element if defined, or null.
        /// </summary>
        Domain Domain { get; }

        /// <summary>
        /// Gets the element directly containing the <see cref="IElement"/>,
        /// or <b>null</b> if the element is a top-level element.
        /// </summary>
        Element Parent { get; }
    }
}
