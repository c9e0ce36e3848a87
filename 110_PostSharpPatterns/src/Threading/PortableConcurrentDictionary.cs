/*
 * Subclass of ConcurrentDictionary that adds no behaviour, offering an empty constructor and one
 * seeded from an existing dictionary's entries.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.Patterns.Threading
{
  class PortableConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
  {
    public PortableConcurrentDictionary()
    {

    }

    public PortableConcurrentDictionary( IDictionary<TKey, TValue> content ) : base( content )
    {

    }
  }
}
