using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// The licence manager of the current process: gathers the user's licences (from the command line, the project or
    /// the registry through the <see cref="CurrentSharedManager"/>) and tells the host about licence problems through
    /// <see cref="LicenseMessageEmitted"/> and <see cref="LicenseRequired"/>. A host initializes it once
    /// (<see cref="InitializeDirect{T}"/>) before it builds.
    /// </summary>
    /// <remarks>
    /// Licence keys are signed by the vendor; the classes that read and check a key of this line and the vendor's
    /// public key are in no part of the source, so a key that is not a licence-server URL or one of the manager's own
    /// words (<c>none</c>, <c>clear</c>, <c>anonymous</c>, <c>(Evaluation)</c>) can't be read and is reported
    /// (PS0301).
    /// </remarks>
    public class LocalUserLicenseManager : MarshalByRefObject
    {
        internal const string EvaluationLicenseString = "(Evaluation)";

        private static LocalUserLicenseManager instance;

        private readonly object sync = new object();
        private readonly List<LicenseConfiguration> userLicenses = new List<LicenseConfiguration>();
        private readonly List<string> auditableLicenses = new List<string>();
        private bool licensesLookedForInRegistry;
        private EventHandler<LicenseEventArgs> licenseMessageEmittedClients;

        public static bool IsInitialized => instance != null;

        /// <summary>
        /// Gets the licence manager of the process; throws if no host initialized it.
        /// </summary>
        public static LocalUserLicenseManager Instance =>
            instance ?? throw new InvalidOperationException( "The license manager is not initialized." );

        /// <summary>
        /// Gets the manager of the licences registered for the user and the machine.
        /// </summary>
        public SharedUserLicenseManager CurrentSharedManager { get; private set; }

        /// <summary>
        /// Initializes the licence manager of a process that reads the registry itself.
        /// </summary>
        public static void InitializeDirect<T>() where T : LocalUserLicenseManager, new()
        {
            InitializeLocalOnly<T>( new SharedUserLicenseManager() );
        }

        /// <summary>
        /// Initializes the licence manager of an application domain whose user licences are read by another one.
        /// </summary>
        public static void InitializeLocalOnly<T>( SharedUserLicenseManager sharedManager ) where T : LocalUserLicenseManager, new()
        {
            instance = new T { CurrentSharedManager = sharedManager ?? throw new ArgumentNullException( nameof(sharedManager) ) };
        }

        /// <summary>
        /// Gets the licences the manager knows of: those given to it and, unless keys were given, the registered ones.
        /// </summary>
        public IList<LicenseConfiguration> UserLicenses
        {
            get
            {
                lock ( this.sync )
                {
                    return this.userLicenses.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the licences that the builds of this process used and that are to be audited.
        /// </summary>
        public IList<string> AuditableLicenses
        {
            get
            {
                lock ( this.sync )
                {
                    return this.auditableLicenses.ToArray();
                }
            }
        }

        /// <summary>
        /// Raised with every message of the licence manager to the user.
        /// </summary>
        internal event EventHandler<LicenseEventArgs> LicenseMessageEmitted
        {
            add => this.licenseMessageEmittedClients += value;
            remove => this.licenseMessageEmittedClients -= value;
        }

        /// <summary>
        /// Raised when a build needs a licence that the user does not have.
        /// </summary>
        internal event EventHandler LicenseRequired;

        /// <summary>
        /// Adds licences given as strings (<paramref name="licenseStrings"/>, for instance <c>/L:</c> on the command
        /// line): keys replace the registered licences; <c>none</c> or <c>clear</c> drops the licences given so far.
        /// Without strings, the registered licences are used. Keys that can't be read are reported to
        /// <paramref name="messageSink"/>.
        /// </summary>
        public void LoadUserLicenses( string[] licenseStrings, LicenseSource source, string sourceDescription, IMessageSink messageSink )
        {
            messageSink = messageSink ?? MessageSource.MessageSink;

            lock ( this.sync )
            {
                bool readRegistry = true;

                if ( licenseStrings != null )
                {
                    foreach ( string rawLicenseString in licenseStrings )
                    {
                        string licenseString = CleanLicenseString( rawLicenseString );
                        if ( string.IsNullOrEmpty( licenseString ) )
                            continue;

                        readRegistry = false;

                        if ( this.userLicenses.Any( l => string.Equals( l.LicenseString, licenseString, StringComparison.OrdinalIgnoreCase ) ) )
                            continue;

                        switch ( licenseString.ToLowerInvariant() )
                        {
                            case "none":
                            case "clear":
                                this.userLicenses.Clear();
                                continue;
                        }

                        LicenseConfiguration license = ParseLicenseString( licenseString, source, sourceDescription );
                        if ( license == null )
                        {
                            CommonTrace.Licensing?.WriteLine( "Cannot read the license key given by {0}.", sourceDescription );
                            messageSink?.Write( LicensingMessageSource.Instance.CreateMessage( MessageLocation.Unknown, SeverityType.Warning, "PS0301", null,
                                                                                                 rawLicenseString ) );
                        }
                        else
                        {
                            this.userLicenses.Add( license );
                        }
                    }
                }

                if ( readRegistry && !this.licensesLookedForInRegistry )
                {
                    this.licensesLookedForInRegistry = true;
                    this.userLicenses.AddRange( this.CurrentSharedManager.UserLicenses );
                }
            }
        }

        /// <summary>
        /// Gets the licence reported with the usage metrics: none, since no licence of this line can be checked.
        /// </summary>
        public ReportedLicense GetReportedLicense() => new ReportedLicense( "None", "None" );

        /// <summary>
        /// Tells the host about a licence problem.
        /// </summary>
        internal void EmitLicenseMessage( LicenseMessage licenseMessage )
        {
            if ( licenseMessage == null || licenseMessage.Severity == SeverityType.None || this.licenseMessageEmittedClients == null )
                return;

            LicenseEventArgs eventArgs = new LicenseEventArgs( licenseMessage );

            foreach ( EventHandler<LicenseEventArgs> handler in this.licenseMessageEmittedClients.GetInvocationList() )
            {
                try
                {
                    handler( this, eventArgs );
                }
                catch
                {
                    // A failing client does not get further messages.
                    this.licenseMessageEmittedClients -= handler;
                }
            }
        }

        /// <summary>
        /// Tells the host that a build needs a licence that the user does not have.
        /// </summary>
        internal void OnLicenseRequired() => this.LicenseRequired?.Invoke( this, EventArgs.Empty );

        internal static string CleanLicenseString( string licenseString ) => licenseString?.Trim();

        /// <summary>
        /// Reads a licence string, or gives <c>null</c> when it is no licence the manager can read.
        /// </summary>
        internal static LicenseConfiguration ParseLicenseString( string licenseString, LicenseSource source, string sourceDescription )
        {
            licenseString = CleanLicenseString( licenseString );

            if ( string.IsNullOrEmpty( licenseString ) )
                return null;

            if ( IsLicenseServerUrl( licenseString ) )
                return new LicenseConfiguration( licenseString, source, sourceDescription, true );

            if ( string.Equals( licenseString, "anonymous", StringComparison.OrdinalIgnoreCase ) ||
                 licenseString == EvaluationLicenseString )
            {
                return new LicenseConfiguration( licenseString, LicenseSource.Internal, sourceDescription, false );
            }

            return null;
        }

        /// <summary>
        /// Tells whether a licence string is the URL of a licence server (HTTP or HTTPS, without query).
        /// </summary>
        public static bool IsLicenseServerUrl( string licenseString )
        {
            if ( !Uri.TryCreate( licenseString, UriKind.Absolute, out Uri uri ) )
                return false;

            return ( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ) && string.IsNullOrEmpty( uri.Query );
        }
    }

    /// <summary>
    /// The licence reported with the usage metrics.
    /// </summary>
    [Serializable]
    public sealed class ReportedLicense
    {
        public ReportedLicense( string licensedProduct, string licenseType )
        {
            this.LicensedProduct = licensedProduct;
            this.LicenseType = licenseType;
        }

        public string LicensedProduct { get; }

        public string LicenseType { get; }
    }

    /// <summary>
    /// Source of the licence manager's messages. Their texts stand in a resource that no part holds; without a text,
    /// a message reads as its identifier and arguments.
    /// </summary>
    internal static class LicensingMessageSource
    {
        public static readonly MessageSource Instance = new MessageSource( "PostSharp.Licensing", new Dispenser() );

        private sealed class Dispenser : IMessageDispenser
        {
            public string GetMessage( string key ) => null;
        }
    }
}
