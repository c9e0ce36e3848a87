/*
 * Routes caught exceptions to one of three outcomes: showing them through an event, reporting them
 * through the exception packager, or only tracing them. OnException picks the route: an invalid
 * MEF cache exception found as the direct inner exception is shown once per type, composition
 * exceptions are reported once per type, UserException instances are shown every time, and all
 * others are reported. A lock-guarded set of already-handled types enforces the once-per-type rule
 * across threads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using PostSharp.Sdk;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Raised with a null sender; with no handler attached, shown exceptions are silently
        /// dropped.
        /// </summary>
        public static event EventHandler<ShowUserViewableExceptionEventArgs> ShowUserViewableException;

        /// <summary>
        /// Entries are never removed, so each type passed through ProcessExceptionJustOnce is
        /// handled at most once while this static class lives.
        /// </summary>
        private static readonly HashSet<Type> reportedExceptionTypes = new HashSet<Type>();
        private static readonly object reportJustOnceLock = new object();

        /// <summary>
        /// Nothing here clears this flag, so once set it tags every later report.
        /// </summary>
        public static bool InInvalidState { get; private set; }

        /// <summary>
        /// Call this function when reaching an invalid state; exceptions reported afterwards are flagged accordingly.
        /// </summary>
        public static void EnterInvalidState()
        {
            InInvalidState = true;
        }

        /// <summary>
        /// Unwraps lazily and recursively: a TargetInvocationException yields whatever its inner
        /// exception unwraps to, an AggregateException yields that of each inner exception in
        /// order, and anything else yields itself. For example, an AggregateException holding a
        /// TargetInvocationException around an ArgumentException, plus an IOException, yields
        /// ArgumentException then IOException. A null argument yields a single null.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException(Exception exception)
        {
            if (exception is TargetInvocationException targetInvocationException)
            {
                foreach (var inner in UnwrapException(targetInvocationException.InnerException))
                {
                    yield return inner;
                }
            }
            else if (exception is AggregateException aggregateException)
            {
                foreach (var inner1 in aggregateException.InnerExceptions)
                {
                    foreach (var inner2 in UnwrapException(inner1))
                        yield return inner2;
                }
            }
            else
            { 
                yield return exception;
            }
        }

        public static void OnException(Exception exception)
        {
            // Traced before routing, so the exception is logged even if routing below fails.
            TraceUtility.TraceError(exception.ToString());
            
            // Routing errors are traced and swallowed rather than rethrown.
            try
            {
                // This check runs first so that a wrapper around an invalid cache exception shows
                // the inner exception instead of reporting the outer one.
                var innerMefCacheEx = GetInvalidMefCacheException(exception);
                if (innerMefCacheEx != null)
                {
                    ProcessExceptionJustOnce(innerMefCacheEx, ShowException);
                }
                else if (IsCompositionException(exception))
                {
                    ProcessExceptionJustOnce(exception, ReportException);
                    // This trace runs on every call, even when the report was skipped as a
                    // duplicate.
                    TraceUtility.TraceError("CompositionFailedException: {0}", exception);
                }
                else if (IsUserViewableException(exception))
                {
                    ShowException(exception);
                }
                else
                {
                    ReportException(exception);
                }
            }
            catch (Exception innerException)
            {
                TraceUtility.TraceError("Exception in exception handler: " + innerException.ToString());
            }
        }

        private static void ReportException(Exception exception)
        {
            Ceip.MetricsUtilities.IncrementExceptionsPerSessionCount();

            if (InInvalidState)
            {
                // The flag is stored in the exception's own Data dictionary, so it travels with
                // the exception into the packager.
                exception.Data["ReportedFromInvalidState"] = true;
            }

            ExceptionPackager.ReportException(exception);
        }

        public static bool IsCompositionException(Exception exception)
        {
            string fullName = exception.GetType().FullName;
            // Types are matched by full name, so neither composition assembly needs to be
            // referenced.
            return fullName.Equals("System.ComponentModel.Composition.CompositionException") ||
                   fullName.Equals("Microsoft.VisualStudio.Composition.CompositionFailedException", StringComparison.Ordinal);
        }

        private static void ShowException(Exception exception)
        {
            if (ShowUserViewableException != null)
            {
                ShowUserViewableException(null, new ShowUserViewableExceptionEventArgs(exception));
            }
        }

        public static bool IsInvalidMefCacheException(Exception exception)
        {
            return GetInvalidMefCacheException(exception) != null;
        }

        private static Exception GetInvalidMefCacheException(Exception exception)
        {
            // Only the direct inner exception is examined; a cache exception nested deeper is not
            // found.
            if (
                // There might be a wrapping exception, so untangle the outer just to make sure
                exception.InnerException != null &&
                exception.InnerException.GetType().FullName.Equals("Microsoft.VisualStudio.ExtensibilityHosting.InvalidMEFCacheException",
                    StringComparison.Ordinal))
            {
                return exception.InnerException;
            }
            return null;
        }

        private static void ProcessExceptionJustOnce(Exception ex, Action<Exception> exceptionProcessor)
        {
            bool shouldProcess = false;
            // Check-and-add happens under the lock, so two threads with the same type cannot both
            // process it, while the processor itself runs outside the lock.
            lock (reportJustOnceLock)
            {
                if (!reportedExceptionTypes.Contains(ex.GetType()))
                {
                    reportedExceptionTypes.Add(ex.GetType());
                    shouldProcess = true;
                }
            }

            if (shouldProcess)
            {
                exceptionProcessor(ex);
            }
        }

        public static bool IsUserViewableException(Exception e)
        {
            return e is UserException;
        }

        public static void ThrowOnFailure(int hr, string description)
        {
            // Only failure codes throw; success codes such as S_FALSE pass.
            if (hr < 0)
            {
                // For example, description "Open failed" with hr -2147467259 gives "Open failed
                // Error code: 0x80004005"; a null or empty description gives only "Error code:
                // 0x80004005", because negative values format as their two's-complement hex.
                var extraInfo = description ?? "";
                if (extraInfo.Length > 0)
                {
                    extraInfo += " ";
                }
                extraInfo += string.Format("Error code: 0x{0:x}", hr);
                throw new COMException(extraInfo, hr);
            }
        }
    }
}
