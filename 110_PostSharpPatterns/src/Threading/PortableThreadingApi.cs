/*
 * Static entry points for a full memory barrier and for the calling thread's ThreadInfo.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  internal static class PortableThreadingApi
  {
    /// <summary>
    /// ThreadInfo ids start at 1, so 0 can mean no thread.
    /// </summary>
    public const long NullThreadId = 0;

    public static void MemoryBarrier()
    {
      Thread.MemoryBarrier();
    }

    public static ThreadInfo GetCurrentThread()
    {
      return ThreadInfo.GetCurrent();
    }
  }
}
