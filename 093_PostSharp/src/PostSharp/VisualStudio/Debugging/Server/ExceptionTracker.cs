/*
 * Exception-tracking helpers. Disposing a scope calls ExceptionTracker.CloseScope. The aggregate
 * type joins its inner stack traces with a "-- AND --" separator. TrackedException records, with
 * file and line details, the stack as it is at construction, and reports that stack and a fixed
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public sealed class ExceptionTrackingScope : IDisposable
    {
        public void Dispose()
        {
            ExceptionTracker.CloseScope();
        }
    }

    public class TrackedAggregateException : AggregateException
    {
        public TrackedAggregateException(IEnumerable<Exception> aggregates) : base(aggregates) { }

        public override string StackTrace
        {
            get { return string.Join("\n-- AND --\n", InnerExceptions.Select(x => x.StackTrace)); }
        }
    }

    public class TrackedException : Exception
    {
        private string fullStackTrace;

        public TrackedException(Exception innerException, int skipFrames = 0)
            : base("", innerException)
        {
            // Frame 0 is this constructor, so the added 1 skips it; a skipFrames value of 1 also
            // drops the caller.
            fullStackTrace = new StackTrace(1 + skipFrames, true).ToString();
        }

        public override string StackTrace
        {
            get { return fullStackTrace; }
        }

        public override string Message
        {
            get { return "Stack tracking exception"; }
        }
    }
}
