using System;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Packages exceptions into reports for the vendor. Each program first says who it is; the reports it writes
    /// name that program.
    /// </summary>
    public static class ExceptionPackager
    {
        private static string applicationName;
        private static Version applicationVersion;
        private static string applicationBuild;

        /// <summary>Sets the program name, version and build (Release…) written into every report.</summary>
        public static void SetApplicationInfo( string name, Version version, string build = null )
        {
            applicationName = name;
            applicationVersion = version;
            applicationBuild = build;
        }

        /// <summary>
        /// Tells whether an exception is a fault worth a report: not a cancellation, and not an error of the user's
        /// (a <see cref="PostSharp.Settings.Abstractions.UserException"/>), which the program shows instead.
        /// </summary>
        public static bool ShouldReportException( Exception exception )
            => !(exception is OperationCanceledException) && !(exception is PostSharp.Settings.Abstractions.UserException);

        /// <summary>Queues a report of the exception, as the engine's packager does.</summary>
        public static void ReportException( Exception exception )
        {
            PostSharp.ExceptionPackagerHelper.ReportException( exception );
        }

        /// <summary>Queues a report of the exception; the settings programs say why it is reported.</summary>
        public static void ReportException( Exception exception, ExceptionReportingKind reportingKind )
        {
            ReportException( exception );
        }

        /// <summary>
        /// Queues a report of the exception as the adapter describes it (type, XML description, stack trace): the IDE
        /// reports so an exception that the debugger extension caught in the debugged process.
        /// </summary>
        public static void ReportException( Exception exception, IExceptionAdapter adapter )
        {
            ReportException( new AdaptedException( exception, adapter ) );
        }

        private sealed class AdaptedException : Exception
        {
            private readonly string text;

            public AdaptedException( Exception exception, IExceptionAdapter adapter ) : base( exception.Message, exception )
            {
                var description = new System.Text.StringBuilder();
                using ( var writer = System.Xml.XmlWriter.Create( description, new System.Xml.XmlWriterSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment } ) )
                {
                    adapter.WriteException( writer, exception );
                }

                this.text = adapter.GetTypeFullName( exception ) + Environment.NewLine + description + Environment.NewLine + adapter.GetStackTrace( exception );
            }

            public override string ToString() => this.text;
        }
    }

    /// <summary>Why an exception is reported (the settings programs' choices).</summary>
    public enum ExceptionReportingKind
    {
        Exception,
        PerformanceProblem,
        ForcedSubmission,
        AskDeveloper
    }
}
