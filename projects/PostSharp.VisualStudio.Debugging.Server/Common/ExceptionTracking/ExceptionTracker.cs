using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Debugging.Common.ExceptionTracking
{
    /// <summary>
    /// Collects, per thread, the exceptions that the extension's handlers survive, so that a handler reports them
    /// together when it ends (<see cref="ThrowAggregateExceptionIfNeeded"/>).
    /// </summary>
    public static class ExceptionTracker
    {
        [ThreadStatic]
        private static List<Exception> trackedExceptions;

        [ThreadStatic]
        private static int scopeDepth;

        public static ExceptionTrackingScope OpenScope()
        {
            if ( scopeDepth++ == 0 )
            {
                trackedExceptions = null;
            }

            return new ExceptionTrackingScope();
        }

        public static void CloseScope()
        {
            if ( scopeDepth > 0 && --scopeDepth == 0 )
            {
                trackedExceptions = null;
            }
        }

        /// <summary>
        /// Records an exception in the current scope (outside any scope, there is no handler to report it to);
        /// <paramref name="rethrow"/> throws it at once instead.
        /// </summary>
        public static void TrackException( Exception exception, bool rethrow, bool addContext )
        {
            if ( addContext )
            {
                AddContextToException( exception );
            }

            if ( rethrow )
            {
                throw new TrackedException( exception, 1 );
            }

            if ( scopeDepth > 0 )
            {
                (trackedExceptions ??= new List<Exception>()).Add( new TrackedException( exception, 1 ) );
            }
        }

        /// <summary>
        /// Adds to the exception the stack of the place where it was caught.
        /// </summary>
        public static void AddContextToException( Exception exception )
        {
            exception.Data["TrackingStackTrace"] = new TrackedException( exception, 1 ).StackTrace;
        }

        public static void ThrowAggregateExceptionIfNeeded()
        {
            var exceptions = trackedExceptions;

            if ( exceptions != null && exceptions.Count > 0 )
            {
                trackedExceptions = null;
                throw new TrackedAggregateException( exceptions );
            }
        }
    }
}
