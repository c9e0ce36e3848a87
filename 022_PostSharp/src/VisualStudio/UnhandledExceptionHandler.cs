/*
 * Once Initialize subscribes to the current AppDomain's UnhandledException event, each unhandled
 * exception whose stack trace mentions PostSharp code is counted for the session, pending feature
 * usage is flushed, and the exception is sent to the exception packager.
 */
using System;
using PostSharp.Settings.Ceip;


namespace PostSharp.VisualStudio
{
  public static class UnhandledExceptionHandler
  {
    public static void Initialize()
    {
      // Each call adds another subscription, so calling Initialize twice would report every
      // exception twice.
      AppDomain.CurrentDomain.UnhandledException +=
          OnAppDomainUnhandledException;
    }

    static void OnAppDomainUnhandledException(object sender,
        UnhandledExceptionEventArgs e)
    {
      // Thrown objects that are not Exception instances become null here and are ignored.
      Exception ex = e.ExceptionObject as Exception;

      if (ex != null && IsExceptionReportable(ex))
      {
        MetricsUtilities.IncrementExceptionsPerSessionCount();
        MetricsUtilities.FlushFeatureUsage( false );
        Sdk.User.ExceptionPackager.ReportException(ex);
      }
    }

    public static bool IsExceptionReportable(Exception exception)
    {
      return IsStackTraceReportable(exception.StackTrace);
    }

    public static bool IsStackTraceReportable(string stackTrace)
    {
      // Ordinal, case-sensitive search, so only frames written exactly as "at PostSharp" qualify.
      return stackTrace.IndexOf("at PostSharp", StringComparison.Ordinal) >= 0;
    }
  }
}
