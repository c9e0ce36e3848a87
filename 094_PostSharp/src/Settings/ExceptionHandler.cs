/*
 * Decides what happens to an exception and keeps a little process-wide state for it. OnException
 * traces the exception, then routes it. Cancellation is dropped. An immediate
 * InvalidMEFCacheException inner exception, or a composition exception, is handled at most once
 * per exact type. A UserException is raised through ShowUserViewableException, and anything else
 * goes to ExceptionPackager. A lock-guarded set records the types already handled, and the
 * InInvalidState flag tags later reports. UnwrapException and ThrowOnFailure are standalone
 * helpers.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Settings.Ceip;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PostSharp.Settings
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Once set, this flag is never cleared here; ReportException uses it to tag reports.
        /// </summary>
        public static bool InInvalidState { get; private set; }

        public static void EnterInvalidState()
        {
            InInvalidState = true;
        }

        public static event EventHandler<ShowUserViewableExceptionEventArgs> ShowUserViewableException;

        /// <summary>
        /// Recursively flattens wrapper exceptions lazily. For example, an AggregateException
        /// holding [TargetInvocationException(A), B] yields A, then B. An empty AggregateException
        /// yields nothing, and a null argument yields a single null.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException(Exception exception)
        {
            // Custom attribute's constructors wrap exceptions into a TargetInvocationException, 
            // task exceptions can be wrapped into an AggregateException.
            var targetInvocationException = exception as TargetInvocationException;
            if (targetInvocationException != null)
            {
                foreach (var e in UnwrapException(targetInvocationException.InnerException))
                    yield return e;
            }
            else
            {
                var aggregateException = exception as AggregateException;
                if (aggregateException != null)
                {
                    foreach (var innerException in aggregateException.InnerExceptions)
                        foreach (var e in UnwrapException(innerException))
                            yield return e;
                }
                else yield return exception;
            }
        }

        public static bool OnException(Exception exception)
        {
            // The trace happens before the cancellation check, so even cancelled operations are
            // logged.
            TraceUtility.TraceError(exception.ToString());
            // If an exception is a OperationCanceledException, stop silently; don't display message box or send exception information.
            if (exception is OperationCanceledException)
                return true;

            try
            {
                Exception invalidMefCacheException = GetInvalidMefCacheException(exception);
                if (invalidMefCacheException != null)
                {
                    // Only the inner exception is shown, not the outer wrapper.
                    ProcessExceptionJustOnce(invalidMefCacheException, ShowException);
                }
                else
                {
                    if (ExceptionHandler.IsCompositionException(exception))
                    {
                        ProcessExceptionJustOnce(exception, ReportException);
                        TraceUtility.TraceError("CompositionFailedException: {0}", exception);
                    }
                    else
                    {
                        if (ExceptionHandler.IsUserViewableException(exception))
                            ShowException(exception);
                        else
                            ReportException(exception);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceUtility.TraceError("Exception in exception handler: " + ex.ToString());
            }
            // True only means silent cancellation; every other path returns false, including when
            // handling failed.
            return false;
        }

        private static void ReportException(Exception exception)
        {
            // The counter increments even when the packager then declines to report.
            MetricsUtilities.IncrementExceptionsPerSessionCount();
            if (ExceptionPackager.ShouldReportException(exception))
            {
                if (InInvalidState)
                {
                    exception.Data["ReportedFromInvalidState"] = true;
                }
                ExceptionPackager.ReportException(exception);
            }
        }

        /// <summary>
        /// The match is by exact full type name, so subclasses of these exceptions are not
        /// recognised.
        /// </summary>
        public static bool IsCompositionException(Exception exception)
        {
            string fullName = exception.GetType().FullName;
            return fullName.Equals("System.ComponentModel.Composition.CompositionException")
                || fullName.Equals("Microsoft.VisualStudio.Composition.CompositionFailedException", StringComparison.Ordinal);
        }

        private static void ShowException(Exception exception)
        {
            // The sender is null; with no subscribers, a user-viewable exception is neither shown
            // nor reported.
            ShowUserViewableException?.Invoke(null, new ShowUserViewableExceptionEventArgs(exception));
        }

        public static bool IsInvalidMefCacheException(Exception exception)
        {
            return GetInvalidMefCacheException(exception) != null;
        }

        /// <summary>
        /// Only the immediate InnerException is checked, not deeper levels of nesting.
        /// </summary>
        private static Exception GetInvalidMefCacheException(Exception exception)
        {
            const string invalidMefCacheExceptionFullName = "Microsoft.VisualStudio.ExtensibilityHosting.InvalidMEFCacheException";
            if (exception.InnerException != null &&
                exception.InnerException.GetType().FullName.Equals(invalidMefCacheExceptionFullName, StringComparison.Ordinal))
            {
                return exception.InnerException;
            }
            return null;
        }

        /// <summary>
        /// These records last for the process lifetime and key on the exact runtime type, so a
        /// subclass counts as a distinct type.
        /// </summary>
        private static readonly HashSet<Type> reportedExceptionTypes = new HashSet<Type>();
        private static readonly object reportJustOnceLock = new Object();

        private static void ProcessExceptionJustOnce(Exception ex, Action<Exception> exceptionProcessor)
        {
            bool shouldReportException = false;

            lock (reportJustOnceLock)
            {
                Type exceptionType = ex.GetType();
                // The check and the add happen together under the lock, so two threads cannot both
                // claim the same type.
                if (!reportedExceptionTypes.Contains(exceptionType))
                {
                    reportedExceptionTypes.Add(exceptionType);
                    shouldReportException = true;
                }
            }

            if (shouldReportException)
            {
                // The processor runs outside the lock. If it throws, the type stays recorded and
                // is never retried.
                exceptionProcessor(ex);
            }
        }

        public static bool IsUserViewableException(Exception e)
        {
            return e is UserException;
        }

        public static void ThrowOnFailure(int hr, string description)
        {
            // Only failure codes (negative) throw; success codes pass. For example, ("Load
            // failed", -2147467259) gives the message "Load failed Error code: 0x80004005", and a
            // null description gives only "Error code: 0x…".
            if (hr < 0)
            {
                // A null description gets no prefix, and an empty one gets no separating space.
                if (description == null)
                    description = "";
                else if (description.Length > 0)
                    description += " ";

                description += string.Format("Error code: 0x{0:x}", hr);

                throw new COMException(description, hr);
            }
        }
    }
}
