/*
 * Subscribes to the current AppDomain's unhandled-exception event. Exceptions whose stack trace
 * contains a PostSharp frame increment the session exception count, flush feature-usage metrics
 * and are reported. Calling Initialize twice subscribes the handler twice.
 */
using PostSharp.Settings.Ceip;
using PostSharp.Sdk.User;
using System;

namespace PostSharp.VisualStudio
{
    public static class UnhandledExceptionHandler
    {
        public static void Initialize()
        {
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        }

        static void OnAppDomainUnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            // ExceptionObject may be a non-Exception object; such objects are ignored.
            Exception exception = e.ExceptionObject as Exception;
            if ( exception != null && IsExceptionReportable( exception ) )
            {
                MetricsUtilities.IncrementExceptionsPerSessionCount();
                MetricsUtilities.FlushFeatureUsage( false );
                ExceptionPackager.ReportException( exception );
            }
        }

        public static bool IsExceptionReportable( Exception exception )
        {
            return IsStackTraceReportable( exception.StackTrace );
        }

        public static bool IsStackTraceReportable( string stackTrace )
        {
            // The match is ordinal and case-sensitive, so a frame such as "at
            // PostSharp.VisualStudio.X()" qualifies.
            return stackTrace.IndexOf( "at PostSharp", StringComparison.Ordinal ) >= 0;
        }
    }
}
