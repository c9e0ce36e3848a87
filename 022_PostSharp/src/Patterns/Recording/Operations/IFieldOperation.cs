/*
 * Describes a recorded field change: the target, the field location, and the old and new values.
 */
using PostSharp.Reflection;

namespace PostSharp.Patterns.Recording.Operations
{
    public interface IFieldOperation
    {
        object Target { get; }
        object OldValue { get; }
        object NewValue { get; }

        LocationInfo Location { get; }
    }
}
