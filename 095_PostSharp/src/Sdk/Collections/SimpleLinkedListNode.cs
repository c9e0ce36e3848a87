using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Collections;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// Represents a node in a simple linked-list.
  /// </summary>
  /// <typeparam name="T">Type of values stored in the node.</typeparam>
  public sealed class SimpleLinkedListNode<T> : IEnumerable<T>, ICloneable, ISinglyLinkedListNode<T>
  {
    private T value;
    private SimpleLinkedListNode<T> next;

    private SimpleLinkedListNode()
    {
    }

    /// <summary>
    /// Initializes a new <see cref="SimpleLinkedListNode{T}"/>.
    /// </summary>
    /// <param name="value">Node value.</param>
    /// <param name="next">Node followed by the current node.</param>
    public SimpleLinkedListNode(T value, SimpleLinkedListNode<T> next)
    {
      this.value = value;
      this.next = next;
    }

    /// <summary>
    /// Gets or sets a node value.
    /// </summary>
    public T Value
    {
      get { return this.value; }
      set { this.value = value; }
    }

    /// <summary>
    /// Gets the next node in the list, if any, or null.
    /// </summary>
    public SimpleLinkedListNode<T> Next
    {
      get { return this.next; }
      internal set { this.next = value; }
    }

    /// <summary>
    /// Gets the last node in the list.
    /// </summary>
    /// <returns>The last node in the list (e.g. the node that has no followed node).</returns>
    public SimpleLinkedListNode<T> GetLast()
    {
      SimpleLinkedListNode<T> cursor = this;
      SimpleLinkedListNode<T> result = this;

      while (cursor != null)
      {
        result = cursor;
        cursor = cursor.next;
      }

      return result;
    }

    /// <summary>
    /// Gets a typed enumerator.
    /// </summary>
    /// <returns>An <see cref="IEnumerator{T}"/>.</returns>
    public static IEnumerator<T> GetEnumerator(SimpleLinkedListNode<T> node)
    {
      return new Enumerator(node);
    }

    /// <summary>
    /// Inserts a value in a given node, pushing it forward towards the end of the list.
    /// Instead of inserting the value, you can assign a new value to the <paramref name="node"/> paremter
    /// to avoid having to test whether the parameter is null before insertion.
    /// </summary>
    /// <param name="node">Node to push into the list, lvalue semantics.</param>
    /// <param name="value">Value inserted.</param>
    public static void Insert(ref SimpleLinkedListNode<T> node, T value)
    {
      node = new SimpleLinkedListNode<T>(value, node);
    }


    /// <summary>
    /// Appends a value to the end of the list.
    /// </summary>
    /// <param name="node">Root node of the list.</param>
    /// <param name="value">Value inserted.</param>
    public static void Append(ref SimpleLinkedListNode<T> node, T value)
    {
      if (node == null)
      {
        node = new SimpleLinkedListNode<T>(value, node);
      }
      else
      {
        node.GetLast().next = new SimpleLinkedListNode<T>(value, null);
      }
    }

    /// <summary>
    /// Appends a value to the end of the list.
    /// </summary>
    /// <param name="node">Root node of the list.</param>
    /// <param name="list">List appended.</param>
    public static void Append(ref SimpleLinkedListNode<T> node, SimpleLinkedListNode<T> list)
    {
      if (list == null)
        return;

      if (node == null)
      {
        node = list.Clone();
      }
      else
      {
        node.GetLast().next = list.Clone();
      }
    }

    /// <summary>
    /// Removes a node having a given value from a list.
    /// </summary>
    /// <param name="node">Node to remove, lvalue semnantics.</param>
    /// <param name="value">Value of the node to remove.</param>
    /// <returns>True if the node was removed, false if it was not found.</returns>
    /// <remarks>
    /// If the node to remove is the first node (or the list has only one node), it will
    /// be removed by assigning null to the <paramref name="node"/> variable.
    /// </remarks>
    public static bool Remove(ref SimpleLinkedListNode<T> node, T value)
    {
      if (node == null) return false;

      if (node.value == null ? value == null : node.value.Equals(value))
      {
        node = node.next;
        return true;
      }

      SimpleLinkedListNode<T> previous = node;
      SimpleLinkedListNode<T> next = node.next;

      while (next != null)
      {
        if (next.value == null ? value == null : next.value.Equals( value ))
        {
          previous.next = next.next;
          return true;
        }
        else
        {
          previous = next;
          next = next.next;
        }
      }

      return false;
    }


    #region IEnumerable<T> Members

    /// <summary>
    /// Gets an enumerator.
    /// </summary>
    /// <returns>An <see cref="IEnumerator{T}"/>.</returns>
    public IEnumerator<T> GetEnumerator()
    {
      return GetEnumerator(this);
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region ICloneable Members

    /// <summary>
    /// Clones the current node and all nodes following it.
    /// </summary>
    public SimpleLinkedListNode<T> Clone()
    {
      SimpleLinkedListNode<T> cloneRoot = new SimpleLinkedListNode<T>();
      SimpleLinkedListNode<T> cloneCurrent = cloneRoot;
      SimpleLinkedListNode<T> node = this;

      while ( true)
      {
        cloneCurrent.value = node.value;

        if (node.next == null)
          break;

        cloneCurrent.next = new SimpleLinkedListNode<T>();
        cloneCurrent = cloneCurrent.next;
        node = node.next;
      }

      return cloneRoot;
    }

    #endregion

    #region ICloneable Members

    object ICloneable.Clone()
    {
      return Clone();
    }

    #endregion

    #region ISinglyLinkedListNode<T> Members

    ISinglyLinkedListNode<T> ISinglyLinkedListNode<T>.Next
    {
      get { return this.next; }
    }

    #endregion

    /// <summary>
    /// Represents an enumerator over nodes in a <see cref="SimpleLinkedListNode{T}"/>.
    /// </summary>
    public sealed class Enumerator : IEnumerator<T>
    {
      private bool eol;
      private readonly SimpleLinkedListNode<T> head;
      private SimpleLinkedListNode<T> currentNode;

      /// <summary>
      /// Initializes a new <see cref="Enumerator"/>.
      /// </summary>
      internal Enumerator(SimpleLinkedListNode<T> head)
      {
        this.head = head;
      }

      #region IEnumerator<T> Members

      /// <summary>
      /// Releases any resources associated with the current <see cref="Enumerator"/>.
      /// </summary>
      public void Dispose()
      {
      }

      /// <summary>
      /// Points the current <see cref="Enumerator"/> to the next element of the collection.
      /// </summary>
      /// <returns>True if the end of the collection has been reached.</returns>
      public bool MoveNext()
      {
        if (this.eol) throw new InvalidOperationException();

        // Prepare for iterating.
        this.currentNode = (this.currentNode != null) ? this.currentNode.next : this.head;

        if (this.currentNode != null)
        {
          return true;
        }
        else
        {
          this.eol = true;
          return false;
        }
      }

      /// <summary>
      /// Sets the enumerator to its initial position, which is before the first element in the collection
      /// </summary>
      public void Reset()
      {
        this.eol = false;
        this.currentNode = null;
      }

      /// <summary>
      /// Gets the current value of the enumerator.
      /// </summary>
      public T Current
      {
        get
        {
          return this.currentNode.value;
        }
      }

      #endregion

      #region IEnumerator Members

      object IEnumerator.Current
      {
        get
        {
          return this.currentNode.value;
        }
      }

      #endregion

    }

     

    }
}
