using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.Patterns.Threading
{
  /// <summary>
  /// Description of a deadlock in a multithreading system.
  /// </summary>
  [Serializable]
  public sealed class DeadlockInfo
  {

    /// <summary>
    /// Gets a human-readable description of the deadlock.
    /// </summary>
    public string Description { get; private set; }

    /// <summary>
    /// Gets a collection of <see cref="DeadlockedThreadInfo"/> describing
    /// all threads that where involved in the deadlock.
    /// </summary>
    public ReadOnlyCollection<DeadlockedThreadInfo> DeadlockedThreads { get; private set; }

    /// <summary>
    /// Initializes a new <see cref="DeadlockInfo"/>.
    /// </summary>
    /// <param name="description">Human-readable description of the deadlock.</param>
    /// <param name="deadlockedThreads">List of <see cref="DeadlockedThreadInfo"/> describing
    /// all threads involved in the deadlock.</param>
    public DeadlockInfo( string description, IList<DeadlockedThreadInfo> deadlockedThreads )
    {
      this.Description = description;
      // The read-only wrapper does not copy the list, so later changes to the caller's list show
      // through DeadlockedThreads. A null list throws ArgumentNullException here.
      this.DeadlockedThreads = new ReadOnlyCollection<DeadlockedThreadInfo>( deadlockedThreads );
    }
  }
}
