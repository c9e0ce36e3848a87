using System.Collections;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Represents a (potential) modification a <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    public interface ISetOperation : IOperationDescriptor
    {
        /// <summary>
        /// Gets the <see cref="AdvisableHashSet{T}"/> on which the modification happened or is about to happen.
        /// </summary>
        ICollection Set { get; }

        /// <summary>
        /// Gets the new item being added, or <c>null</c> if the item is not being added.
        /// </summary>
        object NewItem { get; }

        /// <summary>
        /// Gets the old item being removed, or <c>null</c> if the item is not being removed.
        /// </summary>
        object OldItem { get; }
    }
}
