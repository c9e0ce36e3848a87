/*
 * Gives static access to a full memory barrier and to the calling thread's ThreadInfo.
 */
using System.Threading;

namespace PostSharp.Patterns.Utilities
{
    internal static class PortableThreadingApi
    {
        /// <summary>
        /// Issued ids start at one, leaving zero to mean no thread.
        /// </summary>
        public const long NullThreadId = 0;

        public static void MemoryBarrier()
        {
            Thread.MemoryBarrier();
        }

        public static ThreadInfo GetCurrentThreadInfo()
        {
            return ThreadInfo.GetCurrent();
        }
    }
}
