using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Collections
{
    /// <summary>
    /// A node of a doubly linked list seen read-only: its value and its neighbours (<c>null</c> at either end).
    /// </summary>
    public interface ILinkedListNode<out T>
    {
        T Value { get; }

        ILinkedListNode<T> Previous { get; }

        ILinkedListNode<T> Next { get; }
    }

    /// <summary>
    /// A doubly linked list seen read-only: its first and last nodes.
    /// </summary>
    public interface IReadOnlyLinkedList<out T>
    {
        ILinkedListNode<T> First { get; }

        ILinkedListNode<T> Last { get; }

        bool IsEmpty { get; }
    }

    /// <summary>
    /// The empty <see cref="IReadOnlyLinkedList{T}"/>.
    /// </summary>
    public sealed class EmptyListedLink<T> : IReadOnlyLinkedList<T>
    {
        public static readonly EmptyListedLink<T> Instance = new EmptyListedLink<T>();

        private EmptyListedLink()
        {
        }

        public ILinkedListNode<T> First => null;

        public ILinkedListNode<T> Last => null;

        public bool IsEmpty => true;
    }

    /// <summary>
    /// Read-only view of a singly linked list (given by the enumeration of its head node; <c>null</c> is the empty list).
    /// </summary>
    public readonly struct ReadOnlySinglyLinkedList<T> : IEnumerable<T>
    {
        private readonly IEnumerable<T> head;

        public ReadOnlySinglyLinkedList( IEnumerable<T> head )
        {
            this.head = head;
        }

        public IEnumerator<T> GetEnumerator() => (this.head ?? new T[0]).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
