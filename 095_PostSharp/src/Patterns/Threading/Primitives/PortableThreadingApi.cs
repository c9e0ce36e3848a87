/*
 * Gives each thread its own numeric id, and wraps a full memory barrier and a shared completed
 * task.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using ExplicitCrossPackageInternal;
    using PostSharp.Patterns.Utilities;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    [ExplicitCrossPackageInternal]
    class ThreadInfo
    {
        /// <summary>
        /// Each thread has its own instance, created on that thread's first GetCurrent call.
        /// </summary>
        [ThreadStatic]
        private static ThreadInfo current;
        private static Int64 nextThreadId;

        /// <summary>
        /// Increment returns the new value, so ids start at 1 and do not equal NullThreadId (0)
        /// until the counter wraps.
        /// </summary>
        private readonly long threadId = Interlocked.Increment(ref nextThreadId);

        public long ThreadId => this.threadId;

        public static ThreadInfo GetCurrent()
        {
            if (current == null)
                current = new ThreadInfo();

            return current;
        }        
    }

    [ExplicitCrossPackageInternal]
    static class PortableThreadingApi
    {
        public const long NullThreadId = 0;

        public static void MemoryBarrier() => Thread.MemoryBarrier();
        /// <summary>
        /// One already-completed task is created once and shared by all callers.
        /// </summary>
        public static Task CompletedTask = Task.FromResult((object)null);
        public static ThreadInfo GetCurrentThread() => ThreadInfo.GetCurrent();
    }
}
