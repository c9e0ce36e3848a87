/*
 * Keeps items in a concurrent keyed collection and lets callers wait asynchronously until an item
 * with a given key is present. A private Storage subclass holds the items and gets each key from
 * the outer class's abstract GetKeyForItem. Every successful add puts a new semaphore in place and
 * releases the old one, so all waiters wake and look up their key again. After CompleteAdding,
 * adds throw, and a waiter whose key is still missing throws instead of waiting.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Model.Collections
{
  public abstract class AwaitableConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem> where TItem : class
  {
    private readonly Storage dictionary;
    private bool isAddingCompleted;
    /// <summary>
    /// Starts at zero so WaitAsync blocks until SignalItemAdded or CompleteAdding releases it; it
    /// is replaced after every add.
    /// </summary>
    private SemaphoreSlim itemAddedSemaphore = new SemaphoreSlim( 0 );


    protected AwaitableConcurrentKeyedCollection()
    {
      this.dictionary = new Storage( this );
    }

    protected abstract TKey GetKeyForItem( TItem item );

    private void ThrowWhenAddingCompleted( bool reading )
    {
      if (this.isAddingCompleted)
      {
        if (reading)
        {
          throw new OperationCanceledException( "The collection has completed adding." );
        }
        else
        {
          throw new InvalidOperationException( "The collection has completed adding." );
        }
      }
    }

    public async ValueTask<TItem> AwaitAsync( TKey key, CancellationToken cancellationToken )
    {
      while ( true )
      {
          // The semaphore is captured before the lookup, so an item added between the lookup and
          // the wait releases this captured instance and the await returns at once.
          var semaphore = Volatile.Read( ref this.itemAddedSemaphore );
          TItem item = this.dictionary[key];
          if ( item != null )
          {
              return item;
          }

          this.ThrowWhenAddingCompleted( false );

          await semaphore.WaitAsync( cancellationToken );

      }
    }

    public void Add( TItem item )
    {
      this.ThrowWhenAddingCompleted( false );

      this.dictionary.Add( item );

      this.SignalItemAdded();
    }

    public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory )
    {
      bool added = false;
      // The flag is set only when the factory runs, so waiters are signalled only then; after
      // CompleteAdding the factory throws OperationCanceledException instead of building an item.
      var item = this.dictionary.GetOrAdd( key, k =>
      {
        this.ThrowWhenAddingCompleted( true );
        added = true;
        return valueFactory( k );
      } );

      if ( added )
      {
        this.SignalItemAdded();
      }

      return item;
    }

    public void CompleteAdding()
    {
      this.isAddingCompleted = true;
      // Releasing int.MaxValue wakes every waiter, which then loops and throws if its key is still
      // missing.
      this.itemAddedSemaphore.Release( int.MaxValue );
      this.itemAddedSemaphore.Dispose();
      this.itemAddedSemaphore = null;
    }

    private void SignalItemAdded()
    {
      // The new zero-count semaphore is in place before the old one is released, so later waiters
      // block on the fresh one.
      Interlocked.Exchange( ref this.itemAddedSemaphore, new SemaphoreSlim( 0 ) ).Release( int.MaxValue );
    }

    public TItem GetOrAdd( TItem item )
    {
      // The key comes from the item and the factory returns that item, so an item already stored
      // under the key is returned instead.
      return this.GetOrAdd( this.GetKeyForItem( item ), _ => item );
    }

    public void Clear()
    {
      this.dictionary.Clear();
    }

    public bool Contains( TKey key )
    {
      return this.dictionary.Contains( key );
    }

    bool ICollection<TItem>.Contains( TItem item )
    {
      return this.Contains( this.GetKeyForItem( item ) );
    }

    public void CopyTo( TItem[] array, int arrayIndex )
    {
      this.dictionary.CopyTo( array, arrayIndex );
    }

    public IEnumerator<TItem> GetEnumerator()
    {
      return this.dictionary.GetEnumerator();
    }

    public bool Remove( TItem item )
    {
      return this.dictionary.Remove( item );
    }

    public bool RemoveKey( TKey key )
    {
      return this.dictionary.RemoveKey( key );
    }

    public TItem this[[Required] TKey key] => this.dictionary[key];

    public int Count => this.dictionary.Count;

    public bool IsReadOnly => false;

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.dictionary.GetEnumerator();
    }

    public IEnumerable<TItem> TryGetRange( IEnumerable<TKey> keys )
    {
      return this.dictionary.TryGetRange( keys );
    }

    public override string ToString()
    {
      return this.dictionary.ToString();
    }

    /// <summary>
    /// Forwards key extraction to the parent.
    /// </summary>
    private class Storage : ConcurrentKeyedCollection<TKey, TItem>
    {
      private readonly AwaitableConcurrentKeyedCollection<TKey, TItem> parent;

      public Storage( AwaitableConcurrentKeyedCollection<TKey, TItem> parent )
      {
        this.parent = parent;
      }

      protected override TKey GetKeyForItem( TItem item )
      {
        return this.parent.GetKeyForItem( item );
      }
    }
  }
}
