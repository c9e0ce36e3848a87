/*
 * Gives each thread a lazily created ThreadInfo with a unique id from a shared counter.
 */
using System;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  class ThreadInfo
  {
    /// <summary>
    /// The counter starts at 0, so the first id is 1.
    /// </summary>
    private readonly long threadId = Interlocked.Increment( ref nextThreadId );

    public long ThreadId { get { return this.threadId; } }

    [ThreadStatic]
    static ThreadInfo current;

    static long nextThreadId;

    internal static ThreadInfo GetCurrent()
    {
      // No lock is needed because the field is thread-static.
      if ( current == null )
      {
        current = new ThreadInfo();
      }

      return current;
    }
  }
}
