/*
 * Wraps a Stopwatch that starts when the timer is constructed. CurrentTime reports whole elapsed
 * milliseconds since construction or the last Restart, and Dispose does nothing.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.Sdk.Utilities
{
    [Obfuscation( Exclude = true )]
    internal sealed class HighPrecisionTimer : IDisposable
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public void Restart()
        {
            this.stopwatch.Restart();
        }

        [Obfuscation( Exclude = true )]
        public long CurrentTime
        {
            [Obfuscation( Exclude = true )]
            get { return this.stopwatch.ElapsedMilliseconds; }
        }

        public void Dispose() {}
    }
}
