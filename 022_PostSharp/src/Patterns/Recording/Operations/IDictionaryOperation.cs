/*
 * Describes a recorded dictionary change by its dictionary, its key, and the value before and
 * after.
 */
using System.Collections;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Recording.Operations
{
    public interface IDictionaryOperation : IOperationDescriptor
    {
        IDictionary Dictionary { get; }
        object Key { get; }
        object NewValue { get; }
        object OldValue { get; }

    }
}
