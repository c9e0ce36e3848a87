using System;
using System.Diagnostics;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  /// <summary>
  /// Describes a thread that is involved in a deadlock.
  /// </summary>
  [Serializable]
  public sealed class DeadlockedThreadInfo
  {
    /// <summary>
    /// Thread is not serializable, so this field is skipped. After deserialization Thread is null
    /// and only ManagedThreadId identifies the thread.
    /// </summary>
    [NonSerialized]
    private Thread thread;

    /// <summary>
    /// Gets the deadlocked thread identifier.
    /// </summary>
    public int ManagedThreadId { get; private set; }

    /// <summary>
    /// Gets the deadlocked thread.
    /// </summary>
    public Thread Thread
    {
      get { return this.thread; }
      private set { this.thread = value; }
    }

    /// <summary>
    /// Gets the stackTrace of the deadlocked thread.
    /// </summary>
    public StackTrace StackTrace { get; private set; }

    /// <summary>
    /// Initializes a new <see cref="DeadlockedThreadInfo"/>.
    /// </summary>
    /// <param name="thread">The deadlocked thread.</param>
    /// <param name="stackTrace">The stack trace of the deadlocked thread.</param>
    public DeadlockedThreadInfo( Thread thread, StackTrace stackTrace )
    {
      this.StackTrace = stackTrace;
      this.Thread = thread;
      // A null thread throws NullReferenceException here. The id is copied so it outlives the
      // thread reference.
      this.ManagedThreadId = thread.ManagedThreadId;
    }

  }
}
