/*
 * Gives each thread one lazily created ThreadInfo holding an increasing id that is unique across
 * the process.
 */
using System;
using System.Threading;

namespace PostSharp.Patterns.Utilities
{
    internal class ThreadInfo
    {
        public long ThreadId
        {
            get { return this.threadId; }
        }

        private static long nextThreadId;

        /// <summary>
        /// Each thread has its own slot, so GetCurrent creates one instance per thread.
        /// </summary>
        [ThreadStatic]
        private static ThreadInfo current;

        /// <summary>
        /// The atomic increment keeps ids unique when threads create instances at once; the first
        /// id is 1.
        /// </summary>
        private readonly long threadId = Interlocked.Increment(ref nextThreadId);

        internal static ThreadInfo GetCurrent()
        {
            if (current == null)
            {
                current = new ThreadInfo();
            }

            return current;
        }
    }
}
