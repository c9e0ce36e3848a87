using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.Sdk.Utilities
{
    [Obfuscation(Exclude = true)]
    internal sealed class HighPrecisionTimer : IDisposable
    {
        /// <summary>
        /// The stopwatch starts running at construction, so CurrentTime counts from creation until
        /// Restart is called.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Gets the current timer value, in milliseconds.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public long CurrentTime
        {
            [Obfuscation( Exclude = true)]
            get { return this.stopwatch.ElapsedMilliseconds; }
        }

        public void Restart()
        {
            // Reset followed by Start zeroes the elapsed time and resumes, so CurrentTime counts
            // again from zero.
            this.stopwatch.Reset(); // Cannot restart. Don't know why, but elapsed times are inconsistent when restarting.
            this.stopwatch.Start();
        }

        /// <summary>
        /// Nothing is held, so Dispose is a no-op; the type is IDisposable only so it can sit in a
        /// using block.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
