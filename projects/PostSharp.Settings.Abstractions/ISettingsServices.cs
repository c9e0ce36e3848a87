namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// The services that the settings programs take from the product they configure.
    /// </summary>
    public interface ISettingsServices
    {
        IMetricsUtilities MetricsUtilities { get; }

        IExceptionPackager ExceptionPackager { get; }

        IApplicationInfo ApplicationInfo { get; }

        IUserSettings UserSettings { get; }

        IWebLinks WebLinks { get; }

        ILicenseManager LicenseManager { get; }
    }
}
