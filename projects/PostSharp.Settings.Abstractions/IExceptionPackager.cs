using System;

namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// Packages an exception into a report and queues it for the vendor, as the user's reporting settings allow.
    /// </summary>
    public interface IExceptionPackager
    {
        void ReportException( Exception exception, AbstractExceptionReportingKind reportKind = AbstractExceptionReportingKind.AskDeveloper );

        bool ShouldReportException( Exception exception );
    }
}
