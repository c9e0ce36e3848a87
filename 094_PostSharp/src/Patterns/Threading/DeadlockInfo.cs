/*
 * Holds a serializable snapshot of a deadlock: a text description plus, for each thread involved,
 * its managed id, Thread object and stack trace. The thread list is exposed read-only, and
 * DeadlockException serializes a whole DeadlockInfo alongside its own data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Threading;
using PostSharp.Patterns.Threading;

// ReSharper disable once CheckNamespace

namespace PostSharp.Patterns.Threading
{
    [Serializable]
    public sealed class DeadlockInfo
    {
        public string Description { get; private set; }

        public ReadOnlyCollection<DeadlockedThreadInfo> DeadlockedThreads { get; private set; }

        public DeadlockInfo(string description, IList<DeadlockedThreadInfo> deadlockedThreads)
        {
            this.Description = description;
            // ReadOnlyCollection wraps the caller's list instead of copying it, so later changes
            // to that list still show through DeadlockedThreads.
            this.DeadlockedThreads = new ReadOnlyCollection<DeadlockedThreadInfo>(deadlockedThreads);
        }
    }

    [Serializable]
    public sealed class DeadlockedThreadInfo
    {
        /// <summary>
        /// Thread objects are not serialized, so after deserialization Thread is null and only
        /// ManagedThreadId still identifies the thread.
        /// </summary>
        [NonSerialized]
        private Thread thread;

        public int ManagedThreadId { get; private set; }

        public Thread Thread
        {
            get { return this.thread; }
            private set { this.thread = value; }
        }

        public StackTrace StackTrace { get; private set; }

        public DeadlockedThreadInfo(Thread thread, StackTrace stackTrace)
        {
            this.StackTrace = stackTrace;
            this.Thread = thread;
            this.ManagedThreadId = thread.ManagedThreadId;
        }
    }

}
