namespace PostSharp.Collections
{
    /// <summary>
    /// A node of a singly linked list, as seen by code that only walks the list.
    /// </summary>
    public interface ISinglyLinkedListNode<T>
    {
        T Value { get; }

        ISinglyLinkedListNode<T> Next { get; }
    }
}
