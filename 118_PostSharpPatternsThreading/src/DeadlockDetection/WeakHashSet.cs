/*
 * Tracks a set of objects without keeping them alive, grouping weak references by each object's
 * hash code and matching them with Equals against live targets. Count is kept by hand, so
 * references whose targets were collected stay counted until ClearNotAlive removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Threading.DeadlockDetection
{
  internal sealed class WeakHashSet
  {
    private readonly Dictionary<int, List<WeakReference>> dictionary;

    public WeakHashSet()
    {
      dictionary = new Dictionary<int, List<WeakReference>>();
      Count = 0;
    }

    public int Count { get; private set; }

    /// <summary>
    /// Adds an object if it was not added yet.
    /// </summary>
    /// <returns>True if the object was not present and has been added, false otherwise.</returns>
    public bool Add( object item )
    {
      // Buckets are keyed by the hash taken at call time, so an item whose hash code changes after
      // Add will not be found again.
      var h = item.GetHashCode();
      List<WeakReference> list;
      if ( !dictionary.TryGetValue( h, out list ) )
      {
        list = new List<WeakReference>();

        dictionary.Add( h, list );
      }

      // Only live entries can match; dead references are skipped here but left in the list.
      if ( list.FirstOrDefault( w => w.IsAlive && Equals( w.Target, item ) ) == null )
      {
        var reference = new WeakReference( item );
        list.Add( reference );

        Count++;

        return true;
      }

      return false;
    }


    public bool Remove( object item )
    {
      var h = item.GetHashCode();
      List<WeakReference> list;
      if ( !dictionary.TryGetValue( h, out list ) )
        return false;

      // Dead references in this bucket are not matched or removed here, so Count still includes
      // them.
      var r = list.RemoveAll( w => w.IsAlive && Equals( w.Target, item ) );

      Count -= r;

      return r > 0;
    }

    public bool Contains( object item )
    {
      var h = item.GetHashCode();
      List<WeakReference> list;
      if ( !dictionary.TryGetValue( h, out list ) )
        return false;

      if ( list.FirstOrDefault( w => w.IsAlive && Equals( w.Target, item ) ) != null )
        return true;

      return false;
    }

    public int ClearNotAlive()
    {
      // Emptied buckets stay in the dictionary; only the dead references are dropped, and their
      // total is subtracted from Count.
      var r = dictionary.Values.Sum( list => list.RemoveAll( w => !w.IsAlive ) );

      Count -= r;
      return r;
    }
  }
}
