namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Kind of the event that a line of usage metrics describes (see <see cref="Metrics"/>).
    /// </summary>
    internal enum MetricsEventKind
    {
        CompilerUsage,
        VisualStudioUsage,
        LicenseRegistration
    }
}
