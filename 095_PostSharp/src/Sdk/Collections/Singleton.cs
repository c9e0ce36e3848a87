using System;
using System.Collections.Generic;
using System.Collections;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// A container of zero or one element. Can be read-only or read-write.
  /// You cannot insert new elements in a singleton.
  /// </summary>
  public class Singleton<V> : IList<V>
  {
    [Flags]
    private enum Flags : byte
    {
      ReadOnly = 1,
      HasValue = 2,
    }


    private Flags flags;
    private V value;

    /// <summary>
    /// Initializes a new <see cref="Singleton{V}"/> (read-only).
    /// </summary>
    public Singleton( V value )
      : this( value, true )
    {
    }

    /// <summary>
    /// Initializes a new <see cref="Singleton{V}"/>
    /// </summary>
    public Singleton( V value, bool readOnly )
    {
      this.value = value;
      this.flags = Flags.HasValue | ( readOnly ? Flags.ReadOnly : 0 );
    }

    private void AssertWritable()
    {
    }

    private bool HasValue
    {
      get { return ( this.flags & Flags.HasValue ) != 0; }
    }

    #region IList Members

    /// <summary>
    /// Searches for the specified object and returns the zero-based index of the first occurence.
    /// </summary>
    public int IndexOf( V item )
    {
      if ( this.HasValue )
      {
        if ( !EqualityComparer<V>.Default.Equals( this.value, item ) )
          return -1;
        else
          return 0;
      }
      else
        return -1;
    }

    /// <summary>
    /// Sets the element of the singleton.
    /// </summary>
    /// <param name="index">Ignored.</param>
    /// <param name="item">Item to insert.</param>
    public void Insert( int index, V item )
    {
      this.AssertWritable();

      this[ 0 ] = item;
    }

    /// <summary>
    /// Removes an item from the current container.
    /// </summary>
    /// <param name="index">Ignored.</param>
    public void RemoveAt( int index )
    {
      this.AssertWritable();

      this.flags &= ~Flags.HasValue;
    }

    /// <summary>
    /// Gets the element at given position.
    /// </summary>
    /// <param name="index">Must be 0.</param>
    /// <returns>Element at given position.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> if not zero.</exception> 
    public V this[ int index ]
    {
      get
      {
        if ( index > 0 || !this.HasValue ) throw new ArgumentOutOfRangeException();
        return this.value;
      }
      set
      {
        this.AssertWritable();

        this.value = value;
        this.flags |= Flags.HasValue;
      }
    }


    /// <summary>
    /// Sets the element of the singleton.
    /// </summary>
    /// <param name="item">Value.</param>
    public void Add( V item )
    {
      this.AssertWritable();

      this[ 0 ] = item;
    }

    /// <summary>
    /// Removes the value of the singleton.
    /// </summary>
    public void Clear()
    {
      this.AssertWritable();

      this.value = default( V );
      this.flags &= ~Flags.HasValue;
    }

    /// <summary>
    /// Determines whether the current <see cref="Singleton{V}"/> contains a specific value.
    /// </summary>
    /// <param name="item">Element to be determined.</param>
    /// <returns>True if the element is the current <see cref="Singleton{V}"/>.</returns>
    public bool Contains( V item )
    {
      return this.HasValue && EqualityComparer<V>.Default.Equals( this.value, item );
    }


    /// <summary>
    /// Copies the collection to an array.
    /// </summary>
    /// <param name="array">Target array.</param>
    public void CopyTo( V[] array, int arrayIndex )
    {
      if ( this.HasValue )
        array[ arrayIndex ] = this.value;
    }

    /// <summary>
    /// Gets the numner of elements in the <see cref="Singleton{V}"/>, e.g. 0 or 1.
    /// </summary>
    public int Count
    {
      get
      {
        if ( !this.HasValue )
          return 0;
        else
          return 1;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current <see cref="Singleton{V}"/> is read-only.
    /// </summary>
    public bool IsReadOnly
    {
      get { return ( this.flags & Flags.ReadOnly ) != 0; }
    }


    /// <summary>
    /// Removes an element from the current <see cref="Singleton{V}"/>.
    /// </summary>
    /// <param name="item">Element to be removed.</param>
    /// <returns>True if the element was in the collection.</returns>
    public bool Remove( V item )
    {
      this.AssertWritable();

      if ( this.HasValue && EqualityComparer<V>.Default.Equals( this.value, item ) )
      {
        this.Clear();
        return true;
      }
      else
      {
        return false;
      }
    }

    #endregion

    #region IEnumerable<T> Members

    /// <summary>
    /// Gets a typed enumerator.
    /// </summary>
    /// <returns>Enumerator.</returns>
    public IEnumerator<V> GetEnumerator()
    {
      if ( this.HasValue )
      {
        yield return this.value;
      }
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }
}
