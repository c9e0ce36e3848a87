/*
 * Fills a reference field lazily so that racing threads all end up seeing one shared value.
 */
using System;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  static class PortableLazyInitializer
  {
    public static void EnsureInitialized<T>( ref T target, Func<T> valueFactory ) where T : class
    {
      if ( target == null )
      {
        // Several racing threads may each run the factory; only the swap that finds the field
        // still null is kept.
        Interlocked.CompareExchange( ref target, valueFactory(), null );
      }
    }
  }
}
