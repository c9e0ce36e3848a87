/*
 * Base of recorded operation descriptors; tells which OperationKind an operation is.
 */
namespace PostSharp.Patterns.Recording.Operations
{
    public interface IOperationDescriptor
    {
        OperationKind OperationKind { get; }

    }
}
