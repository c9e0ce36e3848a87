/*
 * Routes exceptions raised elsewhere to one of three outcomes: dropped (cancellation), shown
 * through the ShowUserViewableException event, or reported through the settings services'
 * exception packager. OnException is the entry point. It traces the exception, then checks in
 * order for a direct inner invalid-MEF-cache exception, a composition exception and a
 * UserException, and reports anything else. The first two cases pass through
 * ProcessExceptionJustOnce, which uses the shared set of seen types so each type is handled once
 * per process. EnterInvalidState sets a flag that tags every later report.
 */
using PostSharp.Settings.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.ErrorHandling
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Holds the types already handled by ProcessExceptionJustOnce; only the keys are read, and
        /// the byte values are unused.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, byte> reportedExceptionTypes
           = new ConcurrentDictionary<Type, byte>();

        private static readonly object reportJustOnceLock = new object();

        /// <summary>
        /// Only set to true here, and nothing in this class resets it, so once entered it stays
        /// set.
        /// </summary>
        public static bool InInvalidState { get; private set; }

        public static void EnterInvalidState()
        {
            InInvalidState = true;
        }

        /// <summary>
        /// Raised with a null sender; with no subscriber, ShowException does nothing and the
        /// exception is only traced.
        /// </summary>
        public static event EventHandler<ShowExceptionEventArgs> ShowUserViewableException;

        /// <summary>
        /// Flattens wrappers recursively and lazily. For example, an AggregateException holding a
        /// TargetInvocationException around X and a plain Y yields X then Y; any other exception is
        /// yielded as is, even if it has an InnerException.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException(Exception exception)
        {
            if (exception is TargetInvocationException)
            {
                foreach (var inner in UnwrapException(exception.InnerException))
                    yield return inner;

                yield break;
            }

            if (exception is AggregateException aggregateException)
            {
                foreach (var inner in aggregateException.InnerExceptions)
                    foreach (var innerInner in UnwrapException(inner))
                        yield return innerInner;

                yield break;
            }

            yield return exception;
        }

        public static void OnException(Exception exception)
        {
            // Cancellations return before tracing, so they leave no trace at all.
            if (IsCancellationException(exception))
                return;

            TraceUtility.TraceError(exception.ToString());
            try
            {
                // Only the direct InnerException is inspected, and when it matches, that inner
                // exception is shown instead of the outer one.
                var invalidMefCacheException = GetInvalidMefCacheException(exception);

                if (invalidMefCacheException != null)
                    ProcessExceptionJustOnce(invalidMefCacheException, ShowException);
                else if (IsCompositionException(exception))
                {
                    ProcessExceptionJustOnce(exception, ReportException);
                    // Traced every time, even when ProcessExceptionJustOnce skipped an
                    // already-seen type.
                    TraceUtility.TraceError("CompositionFailedException: {0}", exception);
                }
                else if (IsUserViewableException(exception))
                    ShowException(exception);
                else
                    ReportException(exception);
            }
            catch (Exception ex)
            {
                // Failures inside the try, including those from event handlers or the packager,
                // are traced and not rethrown.
                TraceUtility.TraceError("Exception in exception handler: " + ex.ToString());
            }
        }

        private static void ReportException(Exception exception)
        {
            SettingsServices.Instance.MetricsUtilities.IncrementExceptionsPerSessionCount();

            // Overloading this property to be shared across multiple exceptions that we'd like to report and are
            // known to be fatal, but aren't.
            if (InInvalidState)
            {
                exception.Data["ReportedFromInvalidState"] = true;
            }

            SettingsServices.Instance.ExceptionPackager.ReportException(exception, AbstractExceptionReportingKind.Exception);
        }

        public static bool IsCancellationException(Exception exception)
        {
            var typeName = exception.GetType().FullName;
            // Matched by exact full name, so subclasses don't count; TaskCanceledException is
            // listed separately even though it derives from OperationCanceledException.
            return typeName.Equals("System.OperationCanceledException", StringComparison.Ordinal) ||
                typeName.Equals("System.Threading.Tasks.TaskCanceledException", StringComparison.Ordinal);
        }

        public static bool IsCompositionException(Exception exception)
        {
            var typeName = exception.GetType().FullName;
            return typeName.Equals("System.ComponentModel.Composition.CompositionException", StringComparison.Ordinal) ||
                typeName.Equals("Microsoft.VisualStudio.Composition.CompositionFailedException", StringComparison.Ordinal);
        }

        private static void ShowException(Exception exception)
        {
            ShowUserViewableException?.Invoke(null, new ShowExceptionEventArgs(exception));
        }

        public static bool IsInvalidMefCacheException(Exception exception)
        {
            var invalidMefCacheException = GetInvalidMefCacheException(exception);

            return invalidMefCacheException != null;
        }

        private static Exception GetInvalidMefCacheException(Exception exception)
        {
            if (exception.InnerException != null &&
                exception.InnerException.GetType().FullName.Equals("Microsoft.VisualStudio.ExtensibilityHosting.InvalidMEFCacheException", StringComparison.Ordinal))
            {
                return exception.InnerException;
            }

            return null;
        }

        private static void ProcessExceptionJustOnce(Exception ex, Action<Exception> exceptionProcessor)
        {
            // The decision is made under the lock, but the processor runs after the lock is
            // released, and a type stays marked even if processing throws.
            var shouldProcess = false;

            lock (reportJustOnceLock)
            {
                if (!reportedExceptionTypes.ContainsKey(ex.GetType()))
                {
                    reportedExceptionTypes.TryAdd(ex.GetType(), default(byte));
                    shouldProcess = true;
                }
            }

            if (shouldProcess)
                exceptionProcessor(ex);
        }

        public static bool IsUserViewableException(Exception e)
        {
            return e is UserException;
        }

        public static void ThrowOnFailure(int hr, string description)
        {
            // Only negative HRESULTs throw. For example, hr = -2147467259 with "Save failed" gives
            // "Save failed Error code: 0x80004005", and a null description gives just "Error code:
            // 0x80004005".
            if (hr < 0)
            {
                if (description == null)
                    description = "";
                else if (description.Length > 0)
                    description += " ";
                description += $"Error code: 0x{hr:x}";
                throw new COMException(description, hr);
            }
        }
    }
}
