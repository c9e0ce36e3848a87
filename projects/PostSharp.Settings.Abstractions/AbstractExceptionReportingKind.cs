namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// Why an exception is reported: a fault, a performance problem, a report the user asked to send, or one the
    /// developer is asked about.
    /// </summary>
    public enum AbstractExceptionReportingKind
    {
        Exception,
        PerformanceProblem,
        ForcedSubmission,
        AskDeveloper
    }
}
