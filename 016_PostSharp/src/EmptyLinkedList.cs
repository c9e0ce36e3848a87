/*
 * A read-only linked list with no nodes: First and Last return null and IsEmpty is true. One
 * shared Instance serves each element type.
 */
using PostSharp.Collections;

internal sealed class EmptyLinkedList<T> : IReadOnlyLinkedList<T>
{
    public static readonly EmptyLinkedList<T> Instance = new EmptyLinkedList<T>();

    public ILinkedListNode<T> First
    {
        get { return null; }
    }


    public ILinkedListNode<T> Last
    {
        get { return null; }
    }

    public bool IsEmpty
    {
        get { return true; }
    }
}
