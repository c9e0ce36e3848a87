using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PostSharp.Extensibility;

namespace PostSharp.Settings.Abstractions
{
    // The licensing contracts of the 2026 settings programs, which no part declares: written from their callers (the
    // licence pages and wizard of 119, the program of 122) and from the product's implementation (121's adapters).

    /// <summary>
    /// A licence of a product, as the licence pages show it.
    /// </summary>
    public interface ILicense
    {
        string Description { get; }

        int LicenseId { get; }

        string Licensee { get; }

        DateTime? ValidTo { get; }

        DateTime? SubscriptionEndDate { get; }

        Guid? LicenseUniqueId { get; }

        bool IsEvaluationLicense { get; }

        bool IsHighestProductEdition { get; }

        /// <summary>Whether the use of the licence is reported (per-usage licences).</summary>
        bool IsAudited { get; }

        bool CanBeInstalledInUserProfile { get; }

        /// <summary>Whether the licence is a prototype made by the program (evaluation, free edition), not a key.</summary>
        bool IsPrototype { get; }

        bool IsFreeEdition { get; }

        string LicenseString { get; }

        bool Validate( out string errorDescription );
    }

    /// <summary>
    /// A licence lent by a licence server.
    /// </summary>
    public interface ILicenseLease
    {
        DateTime EndTime { get; }

        DateTime RenewTime { get; }

        string LicenseString { get; }
    }

    /// <summary>
    /// A registered licence key or licence-server address.
    /// </summary>
    public interface ILicenseConfiguration
    {
        string LicenseString { get; }

        /// <summary>The product family the licence is registered for.</summary>
        string Source { get; }

        ILicenseRegistrationManager Manager { get; }

        bool IsLicenseServerUrl { get; }

        ILicenseLease LicenseLease { get; }

        ILicense License { get; }
    }

    /// <summary>
    /// The licences of the user, for each product family.
    /// </summary>
    public interface ILicenseManager
    {
        ISettingsServices Settings { get; }

        event EventHandler<EventArgs> Changed;

        IEnumerable<ILicenseConfiguration> UserLicenses { get; }

        IEnumerable<ILicenseRegistrationManager> RegistrationManagers { get; }

        void Reload();
    }

    /// <summary>
    /// Registers and unregisters the licences of a product family.
    /// </summary>
    public interface ILicenseRegistrationManager
    {
        ProductFamily ProductFamily { get; }

        ILicenseManager ParentManager { get; }

        bool SupportsLicenseServer { get; }

        BrandingResources Branding { get; }

        ILicenseRegistrationResources Resources { get; }

        bool CanInstallLicense( ILicense license );

        void CloseEvaluationMode();

        void CloseProcesses();

        ILicense CreateEvaluationLicensePrototype();

        ILicense CreateFreeLicensePrototype();

        AbstractEvaluationPeriodStatus GetEvaluationPeriodStatus();

        string GetReportedLicenseType();

        bool IsLicenseServerUrl( string value, out string errorMessage );

        bool TryParse( string licenseString, out ILicense license );

        bool TestLicenseServer( string licenseServerUrl, out string errorMessage, out ILicense license );

        void AddFreeEditionLicensePages( IList pages, Dictionary<string, object> state );

        void TryGetLease( IMessageSink messageSink, ILicenseConfiguration licenseConfiguration, bool cached = false );

        bool TryOpenEvaluationMode( out ILicense license );

        bool TryRegisterLicense( ILicense license, out string errorMessage, out bool mustCloseProcessesManually );

        bool TryRegisterLicenseServer( string url, out string errorMessage, out bool mustCloseProcessesManually );

        void UnregisterLicense( string licenseString );
    }

    /// <summary>
    /// The texts of a product family that the licence pages show.
    /// </summary>
    public interface ILicenseRegistrationResources
    {
        string ProductFamilyName { get; }

        string HighestProductEditionName { get; }

        string NewsletterDisplayName { get; }

        string NewsletterCode { get; }

        string EmailCourseCode { get; }

        string RegisterLicenseProcessTitle { get; }

        string StartFreeTitle { get; }

        string StartFreeDescription { get; }

        string TryHighestEditionTitle { get; }

        string TryHighestEditionDescription { get; }

        string LicenseDocumentPublicFileName { get; }

        Stream GetLicenseDocument();

        string PurchaseWebLink { get; }
    }

    public enum ProductFamily
    {
        None,
        PostSharp
    }

    public enum AbstractEvaluationPeriodStatus
    {
        /// <summary>The evaluation period is over and can't be opened again.</summary>
        Closed,

        /// <summary>No evaluation period was opened yet.</summary>
        New,

        /// <summary>The evaluation period is running.</summary>
        Open
    }
}
