using System;

namespace PostSharp.Compiler.Hosting
{
    /// <summary>
    /// How many builds may run at the same time on the machine (the size of the cross-process semaphore that the
    /// hosts wait on): one per processor.
    /// </summary>
    internal static class MaxParallelismHelper
    {
        public static int MaxParallelism => Environment.ProcessorCount;
    }
}
