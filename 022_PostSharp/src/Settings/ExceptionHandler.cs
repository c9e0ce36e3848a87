/*
 * Triages exceptions raised inside the extension. Cancellations are dropped. Every other exception
 * is traced and then either shown through the ShowUserViewableException event or counted and
 * handed to ExceptionPackager for reporting. Exception kinds are recognised by exact full
 * type-name strings rather than type checks. Composition failures, and an invalid MEF cache
 * exception found as a direct inner exception, are processed only once per exception type for the
 * life of the process. Once EnterInvalidState is called, every later report is tagged.
 * ThrowOnFailure turns negative HRESULT codes into COMException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Vsx;

namespace PostSharp.Settings
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Only key presence matters here: each key is an exception type already handled by
        /// ProcessExceptionJustOnce, and the stored byte is never read.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, byte> reportedExceptionTypes = new ConcurrentDictionary<Type, byte>();

        /// <summary>
        /// Makes the check-then-add in ProcessExceptionJustOnce atomic, so two threads with the
        /// same exception type cannot both process it.
        /// </summary>
        private static readonly object reportJustOnceLock = new object();

        /// <summary>
        /// Nothing here ever clears the flag; ReportException reads it to tag each later report.
        /// </summary>
        public static bool InInvalidState
        {
            get;
            private set;
        }

        public static void EnterInvalidState()
        {
            InInvalidState = true;
        }

        public static event EventHandler<ShowUserViewableExceptionEventArgs> ShowUserViewableException;

        /// <summary>
        /// Flattens depth-first. For example, an AggregateException holding a
        /// TargetInvocationException that wraps an InvalidOperationException, followed by an
        /// ArgumentException, yields the InvalidOperationException and then the ArgumentException.
        /// A TargetInvocationException with a null inner exception yields null.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException( Exception exception )
        {
            if ( exception is TargetInvocationException targetInvocationException )
            {
                foreach ( var result in UnwrapException( targetInvocationException.InnerException ) )
                    yield return result;
            }
            else if ( exception is AggregateException aggregateException )
            {
                foreach ( var innerException in aggregateException.InnerExceptions )
                foreach ( var result in UnwrapException( innerException ) )
                    yield return result;
            }
            else
            {
                yield return exception;
            }
        }


        /// <summary>
        /// Encapsulates exceptions handling and reporting.
        /// </summary>
        public static void OnException( Exception exception )
        {
            // Returns before tracing, so cancellations leave no trace output.
            if ( IsCancellationException( exception ) )
            {
                return;
            }

            TraceUtility.TraceError( exception.ToString() );

            // Any failure while showing or reporting is only traced, never rethrown to the caller.
            try
            {
                // Checked before the composition test, so this case is shown rather than reported,
                // once per inner exception type.
                Exception invalidMefCacheException = GetInvalidMefCacheException( exception );
                if ( invalidMefCacheException != null )
                {
                    // When this exception happens, VS goes to invalid state so *any* exception may follow.
                    ProcessExceptionJustOnce( invalidMefCacheException, ShowException );
                }
                else
                {
                    if ( IsCompositionException( exception ) )
                    {
                        // The report goes out once per type, but the trace on the next line is
                        // written every time.
                        ProcessExceptionJustOnce( exception, ReportException );
                        TraceUtility.TraceError( "CompositionFailedException: {0}", exception );
                    }
                    else
                    {
                        if ( IsUserViewableException( exception ) )
                            ShowException( exception );
                        else
                            ReportException( exception );
                    }
                }
            }
            catch ( Exception e )
            {
                TraceUtility.TraceError( "Exception in exception handler: " + e );
            }
        }
        private static void ReportException( Exception exception )
        {
            MetricsUtilities.IncrementExceptionsPerSessionCount();

            // The flag does not suppress the report; it only adds a Data entry.
            if ( InInvalidState )
            {
                // Only *first* exception is valued in this case, following exceptions are probably caused by unloading / reloading the package.
                exception.Data["ReportedFromInvalidState"] = true;
            }

            ExceptionPackager.ReportException( exception );
        }
        public static bool IsCancellationException( Exception exception )
        {
            var name = exception.GetType().FullName;
            // Matching is exact, so a subclass of OperationCanceledException other than
            // TaskCanceledException is not treated as a cancellation, unlike an `is` check.
            return name.Equals( "System.OperationCanceledException", StringComparison.Ordinal ) 
                || name.Equals( "System.Threading.Tasks.TaskCanceledException", StringComparison.Ordinal );
        }
        public static bool IsCompositionException( Exception exception )
        {
            var name = exception.GetType().FullName;
            return name.Equals( "System.ComponentModel.Composition.CompositionException", StringComparison.Ordinal )
                || name.Equals( "Microsoft.VisualStudio.Composition.CompositionFailedException", StringComparison.Ordinal );
        }

        private static void ShowException( Exception exception )
        {
            // With no subscribers, nothing further happens; the exception has already been traced
            // by OnException.
            ShowUserViewableException?.Invoke( null, new ShowUserViewableExceptionEventArgs( exception ) );
        }

        public static bool IsInvalidMefCacheException( Exception exception )
        {
            return GetInvalidMefCacheException( exception ) != null;
        }

        private static Exception GetInvalidMefCacheException( Exception exception )
        {
            // Only the direct InnerException is inspected, one level deep.
            if ( exception.InnerException != null
                 && exception.InnerException.GetType().FullName.Equals( "Microsoft.VisualStudio.ExtensibilityHosting.InvalidMEFCacheException", StringComparison.Ordinal ) )
            {
                return exception.InnerException;
            }

            return null;
        }

        private static void ProcessExceptionJustOnce( Exception ex, Action<Exception> exceptionProcessor )
        {
            bool shouldProcess = false;

            lock ( reportJustOnceLock )
            {
                if ( !reportedExceptionTypes.ContainsKey( ex.GetType() ) )
                {
                    reportedExceptionTypes.TryAdd( ex.GetType(), 0 );
                    shouldProcess = true;
                }
            }

            // The processor runs outside the lock, so slow showing or reporting does not block
            // other threads. If it throws, the type stays marked and will not be processed again.
            if ( shouldProcess )
                exceptionProcessor( ex );
        }

        public static bool IsUserViewableException( Exception e )
        {
            return e is UserException;
        }

        /// <summary>
        /// For example, hr = -2147467259 with description "Load failed" throws with the message
        /// "Load failed Error code: 0x80004005". A null description yields only "Error code:
        /// 0x80004005", and hr &gt;= 0 does nothing.
        /// </summary>
        public static void ThrowOnFailure( int hr, string description )
        {
            if ( hr < 0 )
            {
                if ( description == null )
                    description = "";
                else if ( description.Length > 0 )
                    description += " ";
                description += $"Error code: 0x{hr:x}";

                throw new COMException( description, hr );
            }
        }
    }
}
