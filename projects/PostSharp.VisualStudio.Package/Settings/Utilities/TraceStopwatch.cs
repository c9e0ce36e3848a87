using System;
using System.Diagnostics;

namespace PostSharp.Settings
{
    /// <summary>
    /// A timed section of the trace (034's package opens one with <c>TraceUtility.StartStopwatch</c> around its
    /// disposal): each step and the end are traced with the time elapsed since the start.
    /// </summary>
    public sealed class TraceStopwatch : IDisposable
    {
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        internal TraceStopwatch( string name )
        {
            this.name = name;
            TraceUtility.TraceInformation( "{0}: started.", name );
        }

        public void TraceDeep( string message ) => TraceUtility.TraceInformation( "{0}: {1} ({2} ms)", this.name, message, this.stopwatch.ElapsedMilliseconds );

        public void Dispose()
        {
            this.stopwatch.Stop();
            TraceUtility.TraceInformation( "{0}: completed in {1} ms.", this.name, this.stopwatch.ElapsedMilliseconds );
        }
    }

    public static class TraceStopwatchExtensions
    {
        extension( TraceUtility )
        {
            public static TraceStopwatch StartStopwatch( string name ) => new TraceStopwatch( name );
        }
    }
}
