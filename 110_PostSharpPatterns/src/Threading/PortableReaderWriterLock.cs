/*
 * Obsolete placeholder reader-writer lock whose use is a compile error that points callers to
 * IThreadAware.ConcurrencyController.
 */
using PostSharp.Constraints;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  [Obsolete( "Use IThreadAware.ConcurrencyController.", true )]
  [Internal]
  public class PortableReaderWriterLock : IDisposable
  {
    [Internal]
    public PortableReaderWriterLock()
    {
    }

    /// <summary>
    /// Gets the reader-writer lock managed by the current instance.
    /// </summary>
    [SuppressMessage( "Microsoft.Performance", "CA1822:MarkMembersAsStatic" )]
    public ReaderWriterLockSlim Lock
    {
      // The getter always throws NotSupportedException, so no lock is ever handed out.
      [Internal]
      get { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Dispose does nothing, since the class holds no state.
    /// </summary>
    [Internal]
    public virtual void Dispose()
    {
    }
  }
}
