/*
 * Describes a recorded collection change by its collection, old and new indexes, and old and new
 * items.
 */
using System.Collections;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Recording.Operations
{
    public interface ICollectionOperation : IOperationDescriptor
    {
        ICollection Collection { get; }
        int NewIndex { get; }
        int OldIndex { get; }
        object NewItem { get; }
        object OldItem { get; }

    }
}
