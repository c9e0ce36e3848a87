namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// What the user chose for a kind of report. The 2026 pages name the choices <see cref="AskAlways"/> /
    /// <see cref="Auto"/> / <see cref="Never"/> (and, for usage reports, <see cref="On"/> / <see cref="Off"/>); the
    /// product's mapping names them <see cref="Prompt"/> / <see cref="SilentAccept"/> / <see cref="SilentIgnore"/>.
    /// <see cref="Default"/>: no choice made.
    /// </summary>
    public enum AbstractReportingAction
    {
        Default,
        Prompt,
        SilentAccept,
        SilentIgnore,
        AskAlways = Prompt,
        Auto = SilentAccept,
        On = SilentAccept,
        Never = SilentIgnore,
        Off = SilentIgnore
    }

    /// <summary>
    /// The user's settings that the settings pages show and change.
    /// </summary>
    public interface IUserSettings
    {
        AbstractReportingAction UsageReportingAction { get; set; }

        AbstractReportingAction ExceptionReportingAction { get; set; }

        AbstractReportingAction PerformanceProblemReportingAction { get; set; }

        /// <summary>The products whose reports the telemetry page speaks of.</summary>
        string AffectedProductNames { get; }

        bool WarnAboutLicenseExpiration { get; set; }

        bool WarnAboutSubscriptionExpiration { get; set; }

        /// <summary>Reads the settings again (another process may have changed them).</summary>
        void Refresh();

        void ResetDeviceId();
    }

    /// <summary>
    /// The vendor's web pages that the settings pages link to.
    /// </summary>
    public interface IWebLinks
    {
        string CeipTerms { get; }

        string ErrorReportingTerms { get; }

        string PrivacyPolicy { get; }

        string TrialCustomerSuccess { get; }
    }
}
