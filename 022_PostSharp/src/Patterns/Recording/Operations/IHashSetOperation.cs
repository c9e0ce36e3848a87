/*
 * Describes a recorded set change by the set and its old and new items.
 */
using System.Collections;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Recording.Operations
{
    public interface IHashSetOperation : IOperationDescriptor
    {
        ICollection HashSet { get; }
        object NewItem { get; }
        object OldItem { get; }

    }
}
