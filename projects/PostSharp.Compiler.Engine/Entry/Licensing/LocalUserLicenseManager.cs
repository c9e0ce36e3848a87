using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// The licence manager of the current application domain. The host creates it once (<see cref="InitializeDirect{T}"/>
    /// in the primary domain, <see cref="InitializeLocalOnly{T}"/> in child domains) before it runs a project; the
    /// program refuses to run when it is not initialized. It loads the user's licence strings (command line, then
    /// registry) into the shared manager, and verifies them with the licensing classes (<see cref="License"/>,
    /// <see cref="UserLicenseManager"/>) when a feature asks for a licence: the evaluation period that the user opened,
    /// while it runs, and the keys whose signature and validity dates hold. Licence servers are not asked for a lease.
    /// </summary>
    public class LocalUserLicenseManager : LocalLicenseManager
    {
        private static LocalUserLicenseManager instance;
        private static readonly MessageSource messageSource = new MessageSource( "PostSharp.Licensing", new NoTextDispenser() );
        private static readonly Regex licenseKeyShape = new Regex( @"^[0-9]+-[A-Z2-7]+$", RegexOptions.IgnoreCase );

        // The licence string that the licensing tool registers when the user starts the evaluation period.
        private const string evaluationLicenseString = "(Evaluation)";

        private bool licenseLookedForInRegistry;
        private RegistryMonitor registryMonitor;

        public static bool IsInitialized => instance != null;

        public static LocalUserLicenseManager Instance
            => instance ?? throw new InvalidOperationException( "The license manager is not initialized." );

        public SharedUserLicenseManager CurrentSharedManager { get; private set; }

        /// <summary>
        /// Raised with a message for the user about the licences.
        /// </summary>
        public event EventHandler<LicenseEventArgs> LicenseMessageEmitted;

        /// <summary>
        /// Raised when a feature requires a licence that the user does not have.
        /// </summary>
        public event EventHandler LicenseRequired;

        protected override void OnLicenseRequired()
        {
            this.LicenseRequired?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Creates the manager of the primary application domain, with a new shared manager.
        /// </summary>
        public static void InitializeDirect<T>() where T : LocalUserLicenseManager, new()
        {
            instance = new T { CurrentSharedManager = new SharedUserLicenseManager() };
        }

        /// <summary>
        /// Creates the manager of a child application domain, on the shared manager of the primary domain.
        /// </summary>
        public static void InitializeLocalOnly<T>( SharedUserLicenseManager sharedManager ) where T : LocalUserLicenseManager, new()
        {
            instance = new T { CurrentSharedManager = sharedManager };
        }

        /// <summary>
        /// Loads licence strings: the given ones, or (when none is given) those registered for the current user and
        /// for all users. <c>none</c> and <c>clear</c> forget the loaded licences. A string that is neither a licence key,
        /// nor a licence-server address, nor the evaluation is reported (PS0301) and skipped.
        /// </summary>
        public void LoadUserLicenses( string[] licenseStrings, LicenseSource source, string sourceDescription, IMessageSink messageSink )
        {
            messageSink = messageSink ?? MessageSource.MessageSink;
            SharedUserLicenseManager shared = this.CurrentSharedManager;

            lock ( shared.Sync )
            {
                bool readRegistry = true;

                if ( licenseStrings != null )
                {
                    foreach ( string rawLicenseString in licenseStrings )
                    {
                        string licenseString = CleanLicenseString( rawLicenseString );
                        readRegistry = false;

                        if ( string.IsNullOrEmpty( licenseString ) ||
                             shared.UserLicenses.Any( l => string.Equals( l.LicenseString, licenseString, StringComparison.OrdinalIgnoreCase ) ) )
                            continue;

                        switch ( licenseString.ToLowerInvariant() )
                        {
                            case "none":
                            case "clear":
                                shared.UserLicenses.Clear();
                                continue;
                        }

                        UserLicense license = ParseLicenseString( rawLicenseString, licenseString, source, sourceDescription );
                        if ( license == null )
                        {
                            messageSink?.Write( messageSource.CreateMessage( MessageLocation.Unknown, SeverityType.Warning, "PS0301", null, rawLicenseString ) );
                        }
                        else
                        {
                            CommonTrace.Licensing?.WriteLine( "Loaded the license {0} from {1}.", licenseString, sourceDescription );
                            shared.UserLicenses.Add( license );
                        }
                    }
                }

                if ( readRegistry && !this.licenseLookedForInRegistry )
                {
                    this.licenseLookedForInRegistry = true;
                    this.LoadLicensesFromRegistry( false );
                    this.LoadLicensesFromRegistry( true );
                }
            }
        }

        /// <summary>
        /// Gets the licences whose use must be audited (none of the loaded ones).
        /// </summary>
        public IList<string> AuditableLicenses => new List<string>();

        /// <summary>
        /// Gets the product and licence type to report in usage metrics.
        /// </summary>
        public ReportedLicense GetReportedLicense()
        {
            return ProcessUtilities.IsCurrentProcessUnattended
                ? new ReportedLicense( "None", "Unattended" )
                : new ReportedLicense( "None", "None" );
        }

        /// <summary>
        /// Reloads the registered licences when the registry key of the user's licences changes (the pipe server
        /// lives long; the user may register a licence meanwhile).
        /// </summary>
        public void StartMonitorRegistry()
        {
            if ( this.registryMonitor == null )
                this.registryMonitor = new RegistryMonitor( this );
        }

        protected override LicensedPackages GetLicensedPackages()
        {
            LicensedPackages packages = LicensedPackages.None;

            lock ( this.CurrentSharedManager.Sync )
            {
                foreach ( UserLicense userLicense in this.CurrentSharedManager.UserLicenses )
                {
                    License license = VerifyLicense( userLicense );
                    if ( license != null )
                        packages |= GetLicensedPackages( license.LicensedFeatures );
                }
            }

            return packages;
        }

        /// <summary>
        /// Gets the licence that <paramref name="userLicense"/> stands for, if it holds today: the evaluation while its
        /// period runs (never opened or extended here), or a key whose signature verifies and whose validity dates
        /// include today.
        /// </summary>
        private static License VerifyLicense( UserLicense userLicense )
        {
            if ( userLicense.IsLicenseServer )
                return null;

            if ( userLicense.LicenseString == evaluationLicenseString )
                return UserLicenseManager.TryOpenEvaluationMode( false, true );

            License license = License.Deserialize( userLicense.LicenseString );
            if ( license == null || !license.VerifySignature() || license.ValidFrom > DateTime.Today || license.ValidTo < DateTime.Today )
            {
                CommonTrace.Licensing?.WriteLine( "The license {0} does not verify.", userLicense.LicenseString );
                return null;
            }

            return license;
        }

        private void LoadLicensesFromRegistry( bool allUsers )
        {
            LicenseSource source = allUsers ? LicenseSource.AllUsersRegistry : LicenseSource.CurrentUserRegistry;

            try
            {
                using ( IRegistryKey key = UserSettings.OpenRegistryKey( allUsers, false ) )
                {
                    // The licence that the licensing tool registered (a key, or the evaluation).
                    List<string> strings = new List<string>();
                    strings.Add( allUsers ? UserLicenseManager.AllUsersLicenseKey : UserLicenseManager.CurrentUserLicenseKey );

                    if ( key != null )
                    {
                        strings.Add( key.GetValue( "LicenseKey", null ) as string );

                        using ( IRegistryKey licenseKeys = UserSettings.OpenRegistryKey( allUsers, false, "LicenseKeys" ) )
                        {
                            if ( licenseKeys != null )
                            {
                                foreach ( string name in licenseKeys.GetValueNames() )
                                    strings.Add( licenseKeys.GetValue( name, null ) as string );
                            }
                        }
                    }

                    foreach ( string raw in strings )
                    {
                        string licenseString = CleanLicenseString( raw );
                        UserLicense license = string.IsNullOrEmpty( licenseString ) ? null : ParseLicenseString( raw, licenseString, source, source.ToString() );
                        if ( license != null && !this.CurrentSharedManager.UserLicenses.Any( l => l.LicenseString == license.LicenseString ) )
                            this.CurrentSharedManager.UserLicenses.Add( license );
                    }
                }
            }
            catch ( SystemException e )
            {
                CommonTrace.Licensing?.WriteLine( "Cannot read the registered licenses: {0}", e.Message );
            }
        }

        private static UserLicense ParseLicenseString( string rawLicenseString, string licenseString, LicenseSource source, string sourceDescription )
        {
            string trimmed = rawLicenseString.Trim();
            if ( Uri.TryCreate( trimmed, UriKind.Absolute, out Uri uri ) && ( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ) )
                return new UserLicense( trimmed, source, sourceDescription, true );

            if ( licenseString == evaluationLicenseString )
                return new UserLicense( licenseString, source, sourceDescription, false );

            return licenseKeyShape.IsMatch( licenseString ) ? new UserLicense( licenseString, source, sourceDescription, false ) : null;
        }

        /// <summary>
        /// Removes the characters that are no part of a licence key (spaces, line breaks, quotes).
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            if ( s == null )
                return null;

            StringBuilder builder = new StringBuilder( s.Length );
            foreach ( char c in s )
            {
                if ( !char.IsWhiteSpace( c ) && c != '"' && c != '\'' )
                    builder.Append( c );
            }

            return builder.ToString();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private sealed class NoTextDispenser : IMessageDispenser
        {
            // The texts of the licensing messages are not in this build: a message says its identifier and arguments.
            public string GetMessage( string key ) => null;
        }

        /// <summary>
        /// Polls the time stamp that the settings tools write when the registered licences change.
        /// </summary>
        private sealed class RegistryMonitor
        {
            private readonly LocalUserLicenseManager owner;
            private readonly System.Threading.Timer timer;
            private DateTime lastTimestamp;

            public RegistryMonitor( LocalUserLicenseManager owner )
            {
                this.owner = owner;
                this.lastTimestamp = UserSettings.LicensesChangedTime;
                this.timer = new System.Threading.Timer( this.OnTimer, null, TimeSpan.FromSeconds( 5 ), TimeSpan.FromSeconds( 5 ) );
            }

            private void OnTimer( object state )
            {
                DateTime timestamp = UserSettings.LicensesChangedTime;
                if ( timestamp == this.lastTimestamp )
                    return;

                this.lastTimestamp = timestamp;
                lock ( this.owner.CurrentSharedManager.Sync )
                {
                    this.owner.CurrentSharedManager.UserLicenses.Clear();
                    this.owner.LoadLicensesFromRegistry( false );
                    this.owner.LoadLicensesFromRegistry( true );
                }
            }
        }
    }
}
