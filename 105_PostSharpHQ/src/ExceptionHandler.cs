/*
 * Classifies and routes exceptions raised in the host. OnException traces each exception, then
 * handles it in order: cancellation is swallowed, an invalid MEF cache inner exception is shown,
 * composition exceptions are reported, user exceptions are raised through the
 * ShowUserViewableException event, and anything else is counted and possibly reported. A
 * lock-guarded set of types lets the MEF cache and composition cases act only once per exception
 * type. UnwrapException flattens wrapper exceptions, and ThrowOnFailure converts failing HRESULTs
 * into COMException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.HQ.Ceip;
using PostSharp.Sdk;
using PostSharp.Sdk.User;


namespace PostSharp.HQ
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Static and never cleared here, so once a type is added it is skipped for the rest of the
        /// process; it is read and written only under reportJustOnceLock.
        /// </summary>
        private static readonly HashSet<Type> reportedExceptionTypes = new HashSet<Type>();
        private static readonly object reportJustOnceLock = new object();
        public static event EventHandler<ShowUserViewableExceptionEventArgs> ShowUserViewableException;

        /// <summary>
        /// Lazily and recursively flattens wrappers; for example, Aggregate{TargetInvocation{X}, Y}
        /// yields X, then Y.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException( Exception exception )
        {
            if (exception is TargetInvocationException)
            {
                foreach (Exception innerException in UnwrapException( ((TargetInvocationException) exception).InnerException ))
                    yield return innerException;

            }
            else if (exception is AggregateException)
            {
                foreach (Exception innerException in ((AggregateException) exception).InnerExceptions)
                foreach (Exception unwrappedException in UnwrapException(innerException ))
                    yield return unwrappedException;
            }
            else
            {
                yield return exception;
            }
        }

        /// <summary>
        /// Returns true only for OperationCanceledException; every other path returns false,
        /// including when handling itself throws.
        /// </summary>
        public static bool OnException ( Exception exception )
        {
            TraceUtility.TraceError( exception.ToString() );

            // Silently swallow OperationCancellationExceptions
            if (exception is OperationCanceledException)
                return true;

            try
            {
                // Checked before the composition test, so a composition exception whose inner
                // exception is an invalid MEF cache gets shown rather than reported.
                Exception invalidMefCacheException = GetInvalidMefCacheException( exception );
                if (invalidMefCacheException != null )
                {
                    // The inner exception is shown, not the outer one, and only the first time its
                    // type is seen.
                    ProcessExceptionJustOnce( invalidMefCacheException, ShowException );
                    return false;
                }

                if (IsCompositionException( exception ))
                {
                    // Matches by exact runtime type, so the second CompositionException in a
                    // session is only traced.
                    ProcessExceptionJustOnce( exception, ExceptionPackager.ReportException );

                    TraceUtility.TraceError( "CompositionFailedException: {0}", exception );

                    return false;
                }

                // If this is a user-viewable exception, show a user-viewable dialog box.
                if (IsUserViewableException( exception ))
                {
                    // User exceptions are shown every time and are not counted in the session
                    // metrics.
                    ShowException( exception );
                    return false;
                }

                else
                {
                    // If this is a real exception, report it.
                    MetricsUtilities.IncrementExceptionsPerSessionCount();

                    // The count above includes exceptions that the packager then declines to
                    // report.
                    if (ExceptionPackager.ShouldReportException( exception ))
                        ExceptionPackager.ReportException( exception );

                    return false;
                }

            }
            catch ( Exception exc )
            {
                TraceUtility.TraceError( "Exception in exception handler: " + exc );
            }

            return false;
        }

        public static bool IsCompositionException( Exception exception )
        {
            string exceptionTypeFullname = exception.GetType().FullName;
            // Matches exact full names only, so subclasses of these types are not treated as
            // composition exceptions.
            return exceptionTypeFullname.Equals( "System.ComponentModel.Composition.CompositionException" )
                   || exceptionTypeFullname.Equals( "Microsoft.VisualStudio.Composition.CompositionFailedException", StringComparison.Ordinal );
        }

        private static void ShowException( Exception exception )
        {
            // Copying to a local keeps the null check and invocation on the same delegate; with no
            // subscribers nothing is shown.
            EventHandler<ShowUserViewableExceptionEventArgs> handler = ShowUserViewableException;
            handler?.Invoke( null, new ShowUserViewableExceptionEventArgs( exception ) );
        }

     
        public static bool IsInvalidMefCacheException ( Exception exception )
        {
            return GetInvalidMefCacheException( exception ) != null;
        }


        private static Exception GetInvalidMefCacheException( Exception exception )
        {
            // Inspects only the immediate inner exception, not deeper levels.
            if (exception.InnerException != null && exception.InnerException.GetType().FullName.Equals( "Microsoft.VisualStudio.ExtensibilityHosting.InvalidMEFCacheException", StringComparison.Ordinal ))
            {
                return exception.InnerException;
            }
            return null;
        }

        private static void ProcessExceptionJustOnce( Exception ex, Action<Exception> exceptionProcessor )
        {
            bool doProcess = false;

            // The lock covers only the check-and-add, so the processor runs outside it; of two
            // concurrent exceptions of one type, only the first is processed.
            lock (reportJustOnceLock)
            {
                if (!reportedExceptionTypes.Contains( ex.GetType() ))
                {
                    reportedExceptionTypes.Add( ex.GetType() );
                    doProcess = true;
                }
            }

            if ( doProcess )
            {
                MetricsUtilities.IncrementExceptionsPerSessionCount();
                exceptionProcessor( ex );
            }
        }

        public static bool IsUserViewableException( Exception e )
        {
            return e is UserException;
        }

        public static void ThrowOnFailure( int hr, string description )
        {
            // Negative HRESULTs are failures; for example, hr = -2147467259 with "Load failed"
            // throws "Load failed Error code: 0x80004005".
            if (hr < 0)
            {
                if (description == null)
                    description = "";
                else if (description.Length > 0)
                    description += " ";
                description += $"Error code: 0x{hr:x}";

                throw new COMException( description, hr );
            }
        }
    }
}
