/*
 * Decides which licensed features the current user gets by finding a license key, turning it into
 * a verified License and reporting its status. LoadUserLicense takes a literal key, an evaluation
 * sentinel or an HTTP(S) license server URL. When no key is given, it looks in the per-user
 * registry value, then the machine-wide one, then the last key used. A lease downloaded from a
 * license server URL is cached per URL in the registry. Loaded licenses are checked through
 * LicenseSetData, which keeps a per-hash verification timestamp in the registry so that checks
 * repeated within two hours are mostly skipped. Initialize publishes the manager as Current only
 * when Hosting is granted, and evaluation mode resumes from a stored start date plus a registered
 * sentinel key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Holds one user's loaded license, its lease and its validity, and sends license status
    /// messages to subscribers. Deriving from MarshalByRefObject lets an instance be used across
    /// application domain boundaries through a proxy.
    /// </summary>
    [Obfuscation( Exclude = true )]
    public class UserLicenseManager : MarshalByRefObject
    {
        /// <summary>
        /// Registry value under the per-user key that remembers the cleaned license string from the
        /// last load, used as the final fallback when no key is registered.
        /// </summary>
        private const string lastLicenseKeyValueName = "LastLicenseKey";
        /// <summary>
        /// Sentinel license key meaning "run in evaluation mode". RegisterLicense stores it as the
        /// per-user LicenseKey so that later loads resume the evaluation.
        /// </summary>
        private const string evaluationLicenseString = "(Evaluation)";
        public const string LicenseFileName = "PostSharp.license";
        /// <summary>
        /// Registry value under the per-user key that holds the date the evaluation started.
        /// </summary>
        private const string evaluationStartDateValueName = "Evaluation";
        /// <summary>
        /// An evaluation license runs 45 days from its start date, so a start on day 0 gives a
        /// ValidTo of day 45.
        /// </summary>
        private static readonly TimeSpan evaluationPeriodDuration = TimeSpan.FromDays( 45 );

        /// <summary>
        /// Backing delegate for LicenseMessageEmitted. EmitLicenseMessage removes handlers from it
        /// when they throw.
        /// </summary>
        private EventHandler<LicenseEventArgs> licenseMessageEmittedClients;

        public UserLicenseManager()
        {
        }

        /// <summary>
        /// Set by LoadUserLicense from the LicenseSetData verification, or forced to true when
        /// evaluation mode opens. When it is false, GetUserLicensedFeatures ignores UserLicense.
        /// </summary>
        private bool isUserLicenseValid;
        /// <summary>
        /// Makes the next GetLicenseMessage report that the evaluation has just started, once,
        /// instead of the days left.
        /// </summary>
        private bool evaluationJustStarted;

        /// <summary>
        /// Static holder for the manager published by Initialize or InitializeDirect. It stays null
        /// until one of them runs.
        /// </summary>
        private static RemotingAccessor<UserLicenseManager> current;
        /// <summary>
        /// Features computed once by GetUserLicensedFeaturesLocal and reused afterwards, whichever
        /// manager asks later.
        /// </summary>
        private static LicensedFeatures? cachedUserLicensedFeatures;
        /// <summary>
        /// Guards LoadUserLicense so that only its first call on an instance has any effect.
        /// </summary>
        private bool licensedLoaded;
        /// <summary>
        /// Per-instance switch set by DisableHappyMonday that stops a Community license from being
        /// upgraded on Mondays.
        /// </summary>
        private bool happyMondayDisabled;

        [Obsolete]
        public bool IsEvaluationModeAvailable
        {
            // Always false, whatever the registry holds.
            get { return false; }
        }

        [Obfuscation( Exclude = true )]
        public static UserLicenseManager Current
        {
            // Returns null until a manager has been published.
            get { return current == null ? null : current.Value; }
            internal set
            {
                current = new RemotingAccessor<UserLicenseManager>( value, false );
            }
        }


        /// <summary>
        /// Machine-wide LicenseKey registry value. It gives null when the key or value is missing,
        /// the value is not a string, or the registry throws a SystemException.
        /// </summary>
        public static string AllUsersLicenseKey
        {
            get
            {
                try
                {
                    using ( RegistryKey registryKey = Registry.LocalMachine.OpenSubKey( UserSettings.LocalMachineRegistryKeyName ) )
                    {
                        if ( registryKey == null )
                            return null;

                        return registryKey.GetValue( "LicenseKey", null ) as string;
                    }
                }
                catch ( SystemException )
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Per-user LicenseKey registry value. LoadLicenseFromWellKnownLocations checks it first,
        /// so it wins over the machine-wide key. Missing data or a SystemException gives null.
        /// </summary>
        public static string CurrentUserLicenseKey
        {
            get
            {
                try
                {
                    using ( RegistryKey registryKey = Registry.CurrentUser.OpenSubKey( UserSettings.UserRegistryKeyName ) )
                    {
                        if ( registryKey == null )
                            return null;

                        return registryKey.GetValue( "LicenseKey", null ) as string;

                    }
                }
                catch ( SystemException )
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Path of the license file in the user's roaming application data directory.
        /// </summary>
        public static string DefaultUserLicenseFile
        {
            get { return Path.Combine( UserSettings.RoamingApplicationDataDirectory, LicenseFileName ); }
        }

        /// <summary>
        /// Gets the current user license.
        /// </summary>
        public License UserLicense { get; private set; }

        /// <summary>
        /// Gets the current user license lease.
        /// </summary>
        public LicenseLease UserLicenseLease { get; private set; }


        /// <summary>
        /// Returns the current user license type.
        /// </summary>
        /// <returns>Type of the current user license.</returns>
        public LicenseType GetUserLicenseType()
        {
            // With no license loaded, the type is None even if evaluation mode could still be
            // opened.
            if ( this.UserLicense != null )
                return this.UserLicense.LicenseType;
            else
                return LicenseType.None;
        }


        /// <summary>
        /// Union of every feature set ever granted through GetUserLicensedFeaturesLocal or added by
        /// AddToMaximalFeatures. Bits are only added, never cleared.
        /// </summary>
        internal static LicensedFeatures MaximalFeatures { get; private set; }


        internal static void AddToMaximalFeatures( LicensedFeatures features )
        {
            MaximalFeatures |= features;
        }

        /// <summary>
        /// Computes the granted features from the first manager passed in, then keeps them in a
        /// static cache. A later call with another manager returns the first result unchanged. The
        /// result is also merged into MaximalFeatures.
        /// </summary>
        internal static LicensedFeatures GetUserLicensedFeaturesLocal(UserLicenseManager licenseManager)
        {
            if (!cachedUserLicensedFeatures.HasValue)
                cachedUserLicensedFeatures = licenseManager.GetUserLicensedFeatures();

            MaximalFeatures |= cachedUserLicensedFeatures.Value;
            return cachedUserLicensedFeatures.Value;
        }
        
        /// <summary>
        /// With no license, or one that failed verification, all features are granted only in
        /// unattended sessions, and only unless LoadUserLicense was told "none". An evaluation
        /// license in an unattended session also grants everything. Otherwise the license's own
        /// features apply.
        /// </summary>
        private LicensedFeatures GetUserLicensedFeatures()
        {
            if (this.UserLicense == null || !isUserLicenseValid)
            {
                if (allowAllFeaturesWhenUnattended && UserSettings.IsUnattended)
                    return LicensedFeatures.All;
                else
                    return LicensedFeatures.None;
            }
            else
            {
                if (  this.UserLicense.LicenseType == LicenseType.Evaluation && UserSettings.IsUnattended)
                    return LicensedFeatures.All;
                else
                    return this.UserLicense.LicensedFeatures;
            }

        }

        /// <summary>
        /// Remembers the last cleaned license string in the per-user registry key. Registry
        /// failures are ignored, so reading gives null and writing does nothing.
        /// </summary>
        [IgnoreWarning( "BK002" )]
        private static string LastLicenseKey
        {
            get
            {
                try
                {
                    using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( UserSettings.UserRegistryKeyName ) )
                    {
                        if ( key == null )
                            return null;
                        // A missing value or one that is not a string gives null.
                        return key.GetValue( lastLicenseKeyValueName, null ) as string;
                    }
                }
                catch ( SystemException )
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    // Save the key.
                    using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( UserSettings.UserRegistryKeyName, true ) ??
                                              Registry.CurrentUser.CreateSubKey( UserSettings.UserRegistryKeyName ) )
                    {
                        // Setting null or empty deletes the value, and passing false means no
                        // exception when it is already absent.
                        if ( string.IsNullOrEmpty( value ) )
                            key.DeleteValue( lastLicenseKeyValueName, false );
                        else
                            key.SetValue( lastLicenseKeyValueName, value, Microsoft.Win32.RegistryValueKind.String );
                    }
                }
                catch ( SystemException )
                {
                }
            }
        }

        /// <summary>
        /// Lookup order: per-user key, then machine-wide key, then the remembered last key. The
        /// first non-empty one wins, and null means none was found.
        /// </summary>
        private static string LoadLicenseFromWellKnownLocations()
        {
            string licenseString;
            licenseString = CurrentUserLicenseKey;

            if ( !string.IsNullOrEmpty( licenseString ) )
                return licenseString;

            licenseString = AllUsersLicenseKey;

            if ( !string.IsNullOrEmpty( licenseString ) )
                return licenseString;

            licenseString = LastLicenseKey;
            if ( !string.IsNullOrEmpty( licenseString ) )
                return licenseString;

            return null;

        }

        /// <summary>
        /// Convenience overload that drops the error message.
        /// </summary>
        public static bool IsLicenseServerUrl( string licenseString )
        {
            string errorMessage;
            return IsLicenseServerUrl( licenseString, out errorMessage );
        }

        /// <summary>
        /// Accepts only absolute, well-formed http or https URLs without a query string. An ftp URL
        /// fails on the scheme check, and an http URL ending in "?a=1" fails on the query check.
        /// Because of the query rule, DownloadLease always appends its own lease path to URLs
        /// accepted here.
        /// </summary>
        public static bool IsLicenseServerUrl( string licenseString, out string errorMessage )
        {
            if ( !Uri.IsWellFormedUriString( licenseString, UriKind.Absolute ) )
            {
                errorMessage = "Invalid URL.";
                return false;
            }

            Uri uri = new Uri( licenseString, UriKind.Absolute );
            if ( uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps )
            {
                errorMessage = "Only HTTP and HTTPS are acceptable protocols.";
                return false;
            }

            if ( !string.IsNullOrEmpty( uri.Query ) )
            {
                errorMessage = "The URL cannot contain a query string.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// 64-bit hash of the Windows MachineGuid registry value, falling back to the machine name
        /// when the value is absent. Lease downloads and registration notices use it to identify
        /// the machine.
        /// </summary>
        public static long GetCurrentMachineHash()
        {
            return CryptoUtilities.ComputeStringHash64(
                Registry.GetValue( "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null ) as string ?? Environment.MachineName );
        }

        /// <summary>
        /// Deletes the whole LeasedLicenses subtree so that every cached lease is downloaded again.
        /// The key is opened only to test that it exists, and it is closed before the tree is
        /// deleted. Registry errors are ignored.
        /// </summary>
        private static void ClearLeaseCache()
        {
            string keyName = UserSettings.UserRegistryKeyName + "\\LeasedLicenses";
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey( keyName );
                if ( key != null )
                {
                    key.Close();
                    Registry.CurrentUser.DeleteSubKeyTree( keyName );
                }
            }
            catch ( SystemException )
            {
            }
        }

        /// <summary>
        /// Each server URL gets its own subkey under LeasedLicenses, with the URL text as the
        /// subkey name, created on first use.
        /// </summary>
        private static LicenseLease GetLease( string url )
        {
            string keyName = UserSettings.UserRegistryKeyName + "\\LeasedLicenses\\" + url;
            RegistryKey key = Registry.CurrentUser.OpenSubKey( keyName, true ) ?? Registry.CurrentUser.CreateSubKey( keyName );

            using ( key )
            {
                try
                {
                    // Only exceptions raised while reading or refreshing the lease are turned into
                    // the PS00148 error and a null result.
                    return GetLease( url, key, DateTime.Now );
                }
                catch ( SystemException )
                {
                    LicensingMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "PS00148", "Error accessing the registry." );
                    return null;
                }
            }
        }

        /// <summary>
        /// The key's default value holds the serialized lease. A lease that cannot be deserialized
        /// or whose EndTime has passed is cleared, which forces a download. A lease that is still
        /// valid is downloaded again once RenewTime has passed. Example: RenewTime an hour ago and
        /// EndTime tomorrow keeps the cached lease and tries a refresh.
        /// </summary>
        public static LicenseLease GetLease( string url, RegistryKey registryKey, DateTime now )
        {
            string leaseString = registryKey.GetValue( null ) as string;
            LicenseLease lease = null;

            if ( !string.IsNullOrEmpty( leaseString ) )
            {
                lease = LicenseLease.Deserialize( leaseString );
                if ( lease == null || lease.EndTime < now )
                {
                    leaseString = null;
                    lease = null;
                    // Writing an empty string keeps the key but marks the cached lease as gone.
                    registryKey.SetValue( null, "" );
                }
            }

            if ( leaseString == null || lease == null || lease.RenewTime < now )
            {
                try
                {
                    lease = DownloadLease( url );
                    leaseString = lease.Serialize();
                    registryKey.SetValue( null, leaseString );
                }
                catch ( Exception e )
                {
                    // A failed download is an error only when there is no usable lease. If the
                    // cached lease is still before its EndTime, it is returned with just a
                    // warning.
                    LicensingMessageSource.Instance.Write( MessageLocation.Unknown, lease == null ? SeverityType.Error : SeverityType.Warning, "PS00148", e.Message );
                    return lease;
                }
            }

            return lease;
        }

        /// <summary>
        /// A URL with a query string is used as is. Otherwise trailing slashes are trimmed and the
        /// lease handler path is appended, with the user name, the machine name joined to the hex
        /// machine hash, and the product.
        /// </summary>
        private static LicenseLease DownloadLease( string url )
        {
            if ( !url.Contains( "?" ) )
            {
                url = url.TrimEnd( '/' );
                url += string.Format( "/Lease.ashx?user={0}&machine={1}-{2:x}&product={3}",
                                      Environment.UserName, Environment.MachineName, GetCurrentMachineHash(), LicensedProduct.PostSharp20 );
            }

            // Sends the current Windows credentials so that servers using integrated
            // authentication can identify the user.
            WebClient webClient = new WebClient { Credentials = CredentialCache.DefaultNetworkCredentials };

            try
            {
                LicenseLease lease = LicenseLease.Deserialize( webClient.DownloadString( url ) );
                if ( lease == null )
                    throw new InvalidLicenseException( "The license server returned an invalid response." );

                return lease;
            }
            catch ( WebException e )
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                // A 403 response carries the server's refusal text in its body, and that text
                // becomes the InvalidLicenseException message. Other web errors are rethrown
                // unchanged.
                if ( response != null && response.StatusCode == HttpStatusCode.Forbidden )
                {
                    StreamReader reader = new StreamReader( response.GetResponseStream() );
                    throw new InvalidLicenseException( reader.ReadToEnd(), e );
                }

                throw;
            }
        }

        [Obsolete]
        public static bool RegisterEvaluationLicense( string firstName, string lastName, string company, string email, string phone )
        {
            return true;
        }

        /// <summary>
        /// Downloads a lease from the URL, deserializes the license inside it and checks its
        /// signature. Any exception on the way becomes the error message and a false result. The
        /// license is still returned when only the signature check fails.
        /// </summary>
        public static bool TestLicenseServer( string url, out string errorMessage, out License license )
        {
            try
            {
                LicenseLease lease = DownloadLease( url );
                license = License.Deserialize( lease.LicenseString );

                if ( license == null )
                {
                    errorMessage = "The downloaded lease is invalid.";
                    return false;
                }

                if ( !CryptoUtilities.VerifyLicenseSignature( license ) )
                {
                    errorMessage = "The cryptographic signature of the license is invalid.";
                    return false;
                }

                errorMessage = null;
                return true;
            }
            catch ( Exception e )
            {
                errorMessage = e.Message;
                license = null;
                return false;
            }
        }

        /// <summary>
        /// Runs once per instance. "none" loads no license and turns off the unattended
        /// all-features grant. "anonymous" becomes a serialized Anonymous license. The evaluation
        /// sentinel resumes an existing evaluation without starting a new one. Otherwise a license
        /// server URL is swapped for its lease's license string, and the result is cleaned,
        /// remembered, deserialized, verified and announced.
        /// </summary>
        public void LoadUserLicense( string licenseString )
        {
            if ( this.licensedLoaded )
                return;

            this.licensedLoaded = true;

            if ( string.IsNullOrEmpty( licenseString ) )
                licenseString = LoadLicenseFromWellKnownLocations();
            else
                switch ( licenseString.ToLowerInvariant() )
                {
                    case "none":
                        this.allowAllFeaturesWhenUnattended = false;
                        return;

                    case "anonymous":
                        // Create a canonical anonymous license.
                        licenseString = new License { LicenseType = LicenseType.Anonymous }.Serialize();
                        break;

                }

            // startNow is false, so only an evaluation whose start date is already stored can open
            // here. force is true so that it replaces nothing-or-anything already loaded.
            if ( licenseString == evaluationLicenseString )
            {
                this.OpenEvaluationMode( false, true );
                return;
            }

            bool isLease = false;

            if ( IsLicenseServerUrl( licenseString ) )
            {
                this.UserLicenseLease = GetLease( licenseString );

                // When no lease can be obtained, the URL text itself goes on to cleaning and
                // deserialization.
                if ( this.UserLicenseLease != null )
                {
                    licenseString = this.UserLicenseLease.LicenseString;
                    isLease = true;
                }
            }

            licenseString = License.CleanLicenseString( licenseString );

            // Remembered before deserializing, so an unreadable string is also kept as the last
            // key.
            UserLicenseManager.LastLicenseKey = licenseString;

            License license = License.Deserialize( licenseString );
            
            if ( license == null )
            {
                // An empty string means no key was found anywhere. That is not worth a warning, so
                // the manager is simply left without a license.
                if ( !string.IsNullOrEmpty( licenseString ) )
                {
                    LicensingMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0132", licenseString );
                }
                return;
            }

            // A license delivered through a lease is used only if the license itself allows server
            // distribution. Otherwise PS0149 is reported and no license is set.
            if ( isLease && !license.IsLicenseServerElligible() )
            {
                LicensingMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0149", licenseString );
                return;
            }
            
            // Verify the license signature.
            LicenseSetData setCanonicalInfo = LicenseSetData.GetLicenseSetDataFromHash( new License[] { license }, LicenseSetData.GetHash( licenseString ) );
            this.isUserLicenseValid = setCanonicalInfo.Verify( null );
            this.UserLicense = license;

            // The upgrade applies only to a verified Community license, and it can be suppressed
            // both per instance and by a user setting.
            if ( !this.happyMondayDisabled && this.isUserLicenseValid && license.LicenseType == LicenseType.Community )
            {
                // Give the Professional Edition on Mondays.
                
                if ( DateTime.Today.DayOfWeek == DayOfWeek.Monday && !UserSettings.HappyMondayDisabled )
                {
                   // This changes the type on the loaded license object, so GetLicenseMessage
                   // later sees HappyMonday.
                   this.UserLicense.LicenseType = LicenseType.HappyMonday;
                }
                
            }

            // Subscribers get the status message only after UserLicense and the validity flag are
            // set.
            this.OnUserLicenseLoaded();
        }

        /// <summary>
        /// Set to false only by the "none" key, which stops GetUserLicensedFeatures from granting
        /// all features in unattended sessions.
        /// </summary>
        private bool allowAllFeaturesWhenUnattended = true;

        /// <summary>
        /// Initializes the current user license using the given license key.
        /// </summary>
        /// <param name="userLicenseKey">Can be a license string, or a license server URL, or it can be "none" or "anonymous" 
        /// or it can be empty.</param>
        /// <returns><b>true</b> if at least one of hosting can happen.</returns>
        public static bool Initialize( string userLicenseKey )
        {
            return Initialize<UserLicenseManager>( userLicenseKey );
        }

        /// <summary>
        /// The manager is published as Current only when its license grants Hosting. Otherwise it
        /// is dropped and Current stays as it was. This path reads the features directly and does
        /// not fill the static cache.
        /// </summary>
        public static bool Initialize<T>( string userLicenseKey ) where T : UserLicenseManager, new()
        {
            UserLicenseManager manager = new T();
            manager.LoadUserLicense( userLicenseKey );
            
            // We need a hosting license to load Managed Extensibility
            if ((manager.GetUserLicensedFeatures() & LicensedFeatures.Hosting) == 0)
                return false;


            // Initialize the static component.
            Current = manager;

            return true;
        }

        /// <summary>
        /// Publishes a fresh manager without loading any license, so UserLicense stays null until
        /// LoadUserLicense runs on it.
        /// </summary>
        [Obfuscation( Exclude = true )]
        internal static void InitializeDirect<T>() where T : UserLicenseManager, new()
        {
            // Initialize the static component.
            Current = new T();
        }

        [Obfuscation( Exclude = true )]
        internal event EventHandler<LicenseEventArgs> LicenseMessageEmitted
        {
            [Obfuscation( Exclude = true )]
            add { this.licenseMessageEmittedClients += value; }
            [Obfuscation( Exclude = true )]
            remove { this.licenseMessageEmittedClients -= value; }
        }

        private void OnUserLicenseLoaded()
        {
            this.EmitLicenseMessage( this.GetLicenseMessage() );
        }

        /// <summary>
        /// Each handler runs on its own, so one that throws is unsubscribed and the rest still
        /// receive the message. A null message is still wrapped and delivered. With no subscribers,
        /// nothing happens.
        /// </summary>
        internal void EmitLicenseMessage( LicenseMessage licenseMessage )
        {
            if ( this.licenseMessageEmittedClients == null )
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
                    this.licenseMessageEmittedClients -= handler;
                }
            }
        }

        /// <summary>
        /// Picks at most one message. The Monday greeting appears once per calendar day and records
        /// when it was shown. Licenses without an end date get nothing. A fresh evaluation is
        /// announced once. Otherwise the whole days left decide between an expiry warning and an
        /// expired error.
        /// </summary>
        private LicenseMessage GetLicenseMessage()
        {
            if ( this.UserLicense == null )
                return null;

            if ( this.UserLicense.LicenseType == LicenseType.HappyMonday )
            {
                DateTime lastMessageTime = UserSettings.LastHappyMondayMessageTime;
                // If the greeting was already shown today, the code falls through to the expiry
                // checks.
                if ( lastMessageTime.Date < DateTime.Today )
                {
                    UserSettings.LastHappyMondayMessageTime = DateTime.Now;
                    return new LicenseMessage( "Happy Monday! As every Monday, you're getting all the features of the Professional Edition for free.",
                                               SeverityType.ImportantInfo, TimeSpan.Zero );
                }
            }

            if ( !this.UserLicense.ValidTo.HasValue )
                return null;

            if ( this.evaluationJustStarted )
            {
                this.evaluationJustStarted = false;
                return new LicenseMessage( "Your evaluation period of PostSharp 2.1 has just started today.", SeverityType.Info, TimeSpan.Zero );
            }

            // The cast truncates. ValidTo 2.9 days away gives 2 and a 15-minute display interval,
            // and 10.5 days away gives 10 and 4 hours. Less than one full day left gives 0 and the
            // expired wording.
            int daysLeft = (int) this.UserLicense.ValidTo.Value.Subtract( DateTime.Now ).TotalDays;
            TimeSpan displayInterval = TimeSpan.FromHours( daysLeft > 3 ? 4 : 0.25 );

            if ( this.UserLicense.LicenseType == LicenseType.Evaluation )
            {
                if ( daysLeft <= 0 )
                    return new LicenseMessage( "Your evaluation period of PostSharp 2.1 has expired.", SeverityType.Error, displayInterval );

                return new LicenseMessage( string.Format( "Your evaluation period of PostSharp 2.1 will expire in {0} day(s).", daysLeft ),
                                           SeverityType.Warning, displayInterval );
            }

            if ( daysLeft <= 0 )
                return new LicenseMessage( "Your license of PostSharp 2.1 has expired.", SeverityType.Error, displayInterval );

            return new LicenseMessage( string.Format( "Your license of PostSharp 2.1 shall expire in {0} day(s).", daysLeft ),
                                       SeverityType.Warning, displayInterval );
        }

        /// <summary>
        /// The evaluation license grants all features to one user for 45 days from the start date.
        /// </summary>
        private static License CreateEvaluationLicense( DateTime evaluationStartDate )
        {
            return new License
                       {
                           Features = LicensedFeatures.All,
                           Product = LicensedProduct.PostSharp20,
                           ValidFrom = evaluationStartDate,
                           ValidTo = evaluationStartDate + evaluationPeriodDuration,
                           LicenseType = LicenseType.Evaluation,
                           UserNumber = 1
                       };
        }

        /// <summary>
        /// The lease cache is cleared first, so a previously used server URL does not keep serving
        /// its old lease. A null license deletes the value if it is present. LastLicenseKey is
        /// always reset, so an older key cannot come back as the fallback.
        /// </summary>
        public static void RegisterLicense( string license, bool allUsers )
        {
            ClearLeaseCache();

            RegistryKey key;
            if ( allUsers )
            {
                // A machine-wide registration first removes the per-user key. The per-user key is
                // read first, so it would otherwise shadow the new machine-wide one.
                RegisterLicense( null, false );
                key = Registry.LocalMachine.OpenSubKey( UserSettings.LocalMachineRegistryKeyName, true ) ??
                      Registry.LocalMachine.CreateSubKey( UserSettings.LocalMachineRegistryKeyName );
            }
            else
            {
                key = Registry.CurrentUser.OpenSubKey( UserSettings.UserRegistryKeyName, true ) ??
                      Registry.CurrentUser.CreateSubKey( UserSettings.UserRegistryKeyName );
            }

            using ( key )
            {
                if ( license != null )
                    key.SetValue( "LicenseKey", license );
                else if ( key.GetValue( "LicenseKey" ) != null )
                    key.DeleteValue( "LicenseKey" );
            }

            LastLicenseKey = null;
        }

        /// <summary>
        /// Sends the license id, a hash of the serialized license, a hash of the user name and the
        /// machine hash. dry adds a flag to the request. An empty or "ok" reply, any reply without
        /// a known prefix, and any exception all give true with no message. A reply "Error: too
        /// many" gives Error severity, the message "too many", and false.
        /// </summary>
        public static bool NotifyLicenseRegistration( License license, bool dry, out string message, out SeverityType messageSeverity )
        {
            try
            {
                string url = string.Format( "http://licensing.example/LicenseMetering.ashx?license={0}&licenseHash={1:x}&user={2:x}&machine={3:x}",
                                            license.LicenseId,
                                            CryptoUtilities.ComputeStringHash64( license.Serialize() ),
                                            CryptoUtilities.ComputeStringHash64( Environment.UserName ),
                                            GetCurrentMachineHash() );
                if ( dry )
                    url += "&dry=1";

                WebClient webClient = new WebClient();
                string response = webClient.DownloadString( url );

                if ( !string.IsNullOrEmpty( response ) && response.Trim().ToLowerInvariant() != "ok" )
                {
                    if ( response.ToLowerInvariant().StartsWith( "warning:" ) )
                    {
                        messageSeverity = SeverityType.Warning;
                        message = response.Substring( "warning:".Length ).Trim();
                        return false;
                    }

                    if ( response.ToLowerInvariant().StartsWith( "error:" ) )
                    {
                        messageSeverity = SeverityType.Error;
                        message = response.Substring( "error:".Length ).Trim();
                        return false;
                    }
                }
            }
            catch
            {
            }

            message = null;
            messageSeverity = SeverityType.None;
            return true;
        }

        /// <summary>
        /// Looks for processes whose name starts with the server prefix, ignoring case. Each is
        /// asked to close its main window and is killed when that request returns false. A failure
        /// on one process makes the result false but does not stop the loop.
        /// </summary>
        public static bool ClosePostSharpProcesses()
        {
            Process[] processes = Process.GetProcesses();
            bool success = true;

            foreach ( Process process in processes )
            {
                // A process that exits while the list is read has no name any more (and is not one to close).
                string processName;
                try { processName = process.ProcessName; } catch ( InvalidOperationException ) { continue; }

                if ( processName.StartsWith( "postsharp.srv", StringComparison.OrdinalIgnoreCase ) )
                {
                    try
                    {
                        if ( !process.CloseMainWindow() )
                            process.Kill();
                    }
                    catch ( Exception )
                    {
                        success = false;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Unless forced, an already loaded license is kept and false is returned. On success the
        /// license is treated as valid, the "just started" message is queued and subscribers are
        /// notified.
        /// </summary>
        public bool OpenEvaluationMode( bool startNow, bool force )
        {
            if ( !force && this.UserLicense != null )
                return false;

            this.UserLicense = TryOpenEvaluationMode( startNow, false );
            if ( this.UserLicense != null )
            {
                this.evaluationJustStarted = true;
                this.isUserLicenseValid = true;
                this.OnUserLicenseLoaded();
                return true;
            }

            return false;
        }

        [Obfuscation( Exclude = true )]
        internal void DisableHappyMonday()
        {
            this.happyMondayDisabled = true;
        }

        /// <summary>
        /// Resumes or reports an existing evaluation without starting a new one and without
        /// replacing a loaded license.
        /// </summary>
        public bool OpenEvaluationMode()
        {
            return this.OpenEvaluationMode( false, false );
        }

        /// <summary>
        /// A stored start date within the last 120 days decides the outcome. If it is not expired,
        /// the evaluation license is returned and the sentinel key is re-registered when needed. If
        /// it is expired, the result is null and no new evaluation starts. Example: a start 50 days
        /// ago ended 5 days ago and gives null. A start 130 days ago is ignored, so with startNow a
        /// new evaluation begins today.
        /// </summary>
        public static License TryOpenEvaluationMode( bool startNow, bool dry )
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey( UserSettings.UserRegistryKeyName, true );

            if ( key != null )
            {
                DateTime? evaluationStartDate = key.GetValueDateTime( evaluationStartDateValueName );
                if ( evaluationStartDate.HasValue && evaluationStartDate.Value > DateTime.Today.AddDays( -120 ) )
                {
                    License license = CreateEvaluationLicense( evaluationStartDate.Value );
                    if ( license.ValidTo > DateTime.Now )
                    {
                        // The sentinel is registered only when it is not already the remembered
                        // key, and never in a dry run.
                        if ( !dry && LastLicenseKey != evaluationLicenseString )
                            RegisterLicense( evaluationLicenseString, false );

                        return license;
                    }

                    return null;
                }
            }

            if ( !startNow )
                return null;

            try
            {
                try
                {
                    RegistryKey machineKey = Registry.LocalMachine.OpenSubKey( UserSettings.LocalMachineRegistryKeyName, false );
                    if ( machineKey != null )
                    {
                        using ( machineKey )
                        {
                            // An AutoEvaluationMode value of 0 in the machine-wide key stops a new
                            // evaluation from starting. A missing or non-integer value allows it.
                            int? autoEvaluationMode = machineKey.GetValue( "AutoEvaluationMode" ) as int?;
                            if ( autoEvaluationMode.HasValue && autoEvaluationMode.Value == 0 )
                                return null;
                        }
                    }
                }
                catch ( SecurityException )
                {
                }

                // A dry run reports what the license would be but stores neither the start date
                // nor the sentinel key.
                if ( !dry )
                {
                    if ( key == null )
                        key = Registry.CurrentUser.CreateSubKey( UserSettings.UserRegistryKeyName );

                    key.SetValueDateTime( evaluationStartDateValueName, DateTime.Today );
                    RegisterLicense( evaluationLicenseString, false );
                }

                return CreateEvaluationLicense( DateTime.Today );
            }
            finally
            {
                // The per-user key may have been opened earlier or created in this block, and it
                // is closed on every exit path.
                if ( key != null )
                    key.Close();
            }
        }

        /// <summary>
        /// Removes only the per-user license key. The stored start date stays, so a later
        /// evaluation resumes from it rather than starting over.
        /// </summary>
        public static void CloseEvaluationMode()
        {
            RegisterLicense( null, false );
        }

        /// <summary>
        /// One or more licenses together with their cached verification state. The state lives in
        /// the per-user LicenseCache registry key under a hash, either of a license string or of a
        /// license file's path. The combined features of all the licenses are computed once in the
        /// constructor.
        /// </summary>
        internal class LicenseSetData
        {
            private readonly License[] licenses;
            private readonly string hash;
            private readonly string path;
            /// <summary>
            /// The file's write time for path-based sets. It is DateTime.MinValue for hash-based
            /// ones.
            /// </summary>
            public readonly DateTime LastWriteTime;
            /// <summary>
            /// When the set was last verified successfully. DateTime.MinValue forces Verify to do a
            /// full check.
            /// </summary>
            private readonly DateTime lastVerificationTime;
            readonly GrantedLicenseFeature combinedFeatures = new GrantedLicenseFeature();

            private LicenseSetData( License[] licenses, string path, string hash, DateTime lastWriteTime, DateTime lastVerificationTime )
            {
                this.hash = hash;
                this.licenses = licenses;
                this.lastVerificationTime = lastVerificationTime;
                this.path = path;
                LastWriteTime = lastWriteTime;

                foreach ( License license in licenses )
                    this.combinedFeatures.Add( license );
            }

            /// <summary>
            /// Reuses the stored verification time when the key exists and the time is not in the
            /// future. A future time, such as one left after the clock was set back, is treated as
            /// never verified.
            /// </summary>
            public static LicenseSetData GetLicenseSetDataFromHash( License[] licenses, string hash )
            {
                // Try to read from registry.
                try
                {
                    using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( GetRegistryKeyName( hash ), true ) )
                    {
                        if ( key != null )
                        {
                            DateTime? lastVerificationTime = key.GetValueDateTime( "LastVerificationTime" );
                            if ( lastVerificationTime != null && lastVerificationTime.Value <= DateTime.Now )
                                return new LicenseSetData( licenses, null, hash, DateTime.MinValue, lastVerificationTime.Value );
                        }
                    }
                }
                catch ( SystemException )
                {
                    // Silently ignore any registry problem, it will be recomputed.
                }

                return new LicenseSetData( licenses, null, hash, DateTime.MinValue, DateTime.MinValue );
            }

            /// <summary>
            /// The cached time counts only when the stored path matches the canonical path and the
            /// file's last write time is unchanged. Editing the license file therefore forces a
            /// full check.
            /// </summary>
            public static LicenseSetData GetLicenseSetDataFromPath( License[] licenses, string path )
            {
                // Try to read from registry.
                DateTime lastWriteTime = new FileInfo( path ).LastWriteTime;
                string hash = GetHash( GetCanonicalPath( path ) );

                try
                {
                    using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( GetRegistryKeyName( hash ), true ) )
                    {
                        if ( key != null )
                        {
                            string keyPath = key.GetValue( "Path" ) as string;
                            if ( keyPath != null && string.Equals( GetCanonicalPath( path ), GetCanonicalPath( keyPath ) ) )
                            {
                                DateTime? keyLastWriteTime = key.GetValueDateTime( "LastWriteTime" );
                                if ( keyLastWriteTime != null && keyLastWriteTime.Value == lastWriteTime )
                                {
                                    DateTime? lastVerificationTime = key.GetValueDateTime( "LastVerificationTime" );
                                    if ( lastVerificationTime != null && lastVerificationTime.Value <= DateTime.Now )
                                        return new LicenseSetData( licenses, path, hash, keyLastWriteTime.Value, lastVerificationTime.Value );
                                }
                            }
                        }
                    }
                }
                catch ( SystemException )
                {
                    // Silently ignore any registry problem, it will be recomputed.
                }

                return new LicenseSetData( licenses, path, hash, lastWriteTime, DateTime.MinValue );
            }

            /// <summary>
            /// A valid result stores the time, plus the path and write time for file-based sets, so
            /// a later load can skip the check. An invalid result deletes the cache key, so the
            /// next load verifies again.
            /// </summary>
            private void SetVerificationResult( bool valid )
            {
                string keyName = GetRegistryKeyName( hash );

                RegistryKey key = Registry.CurrentUser.OpenSubKey( keyName, true );
                if ( valid )
                {
                    key = key ?? Registry.CurrentUser.CreateSubKey( keyName );

                    using ( key )
                    {
                        if ( this.path != null )
                        {
                            key.SetValue( "Path", this.path );
                            key.SetValueDateTime( "LastWriteTime", this.LastWriteTime );
                        }

                        key.SetValueDateTime( "LastVerificationTime", DateTime.Now );
                    }
                }
                else if ( key != null )
                {
                    key.Close();
                    Registry.CurrentUser.DeleteSubKeyTree( keyName );
                }
            }


            /// <summary>
            /// Within two hours of a successful check, the check is skipped in 99 of 100 calls, and
            /// a random 1% verify again. Otherwise every non-Anonymous license must have a valid
            /// signature and be inside its date range. A license with a public key token also needs
            /// a matching token from the caller. Each failing license gets its own PS0146 warning
            /// before the result is stored.
            /// </summary>
            public bool Verify( byte[] publicKeyToken )
            {
                DateTime now = DateTime.Now;

                TimeSpan timeSinceVerification = now.Subtract( this.lastVerificationTime );

                if ( timeSinceVerification.TotalHours <= 2 && new Random().NextDouble() >= 0.01 )
                    return true;

                // Check each license.
                bool valid = true;
                foreach ( License license in licenses )
                {
                    if ( license.LicenseType != LicenseType.Anonymous )
                    {

                        if ( !CryptoUtilities.VerifyLicenseSignature( license ) ||
                            ( license.ValidFrom != null && license.ValidFrom.Value > DateTime.Now ) ||
                            ( license.ValidTo != null && license.ValidTo.Value < DateTime.Now ) ||
                            ( license.PublicKeyToken != null && !( publicKeyToken != null && ComparePublicKeyToken( publicKeyToken, license.PublicKeyToken ) ) ) )
                        {
                            valid = false;
                            LicensingMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0146", license.LicenseId, path );
                        }
                    }
                }

                SetVerificationResult( valid );
                return valid;
            }

            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise bytes are compared over the
            /// length of the first token.
            /// </summary>
            private static bool ComparePublicKeyToken( byte[] key1, byte[] key2 )
            {
                if ( key1 == null )
                    return key2 == null;

                if ( key2 == null )
                    return false;

                for ( int i = 0; i < key1.Length; i++ )
                    if ( key1[i] != key2[i] )
                        return false;

                return true;

            }

            /// <summary>
            /// Cache entries live under the per-user key, in LicenseCache, under the hash.
            /// </summary>
            static string GetRegistryKeyName( string hash )
            {
                return string.Format( "{0}\\LicenseCache\\{1}", UserSettings.UserRegistryKeyName, hash );
            }

            /// <summary>
            /// A full path in lower case, so the same file reached by a relative path or different
            /// casing gives the same hash.
            /// </summary>
            public static string GetCanonicalPath( string path )
            {
                return Path.GetFullPath( path ).ToLowerInvariant();
            }

            /// <summary>
            /// Hex SHA-256 of the UTF-8 bytes after Unicode normalization (form C), giving 64
            /// lower-case characters. The same text in composed or decomposed form therefore hashes
            /// the same.
            /// </summary>
            public static string GetHash( string s )
            {
                SHA256 sha256 = SHA256.Create();

                byte[] hash = sha256.ComputeHash( Encoding.UTF8.GetBytes( s.Normalize() ) );
                StringBuilder builder = new StringBuilder( hash.Length * 2 );

                foreach ( byte b in hash )
                {
                    builder.AppendFormat( "{0:x2}", b );
                }

                return builder.ToString();
            }

            /// <summary>
            /// With no filters, the shared combined object is returned itself, not a copy.
            /// Otherwise a license counts when its non-empty Namespace is a case-insensitive prefix
            /// of typeName and its type is in the required list. A null typeName or a null list
            /// skips that test.
            /// </summary>
            public GrantedLicenseFeature GetFilteredLicenseFeatures( string typeName, LicenseType[] requiredLicenseTypes )
            {
                if ( typeName == null && requiredLicenseTypes == null )
                    return this.combinedFeatures;
                GrantedLicenseFeature features = new GrantedLicenseFeature();

                foreach ( License license in licenses )
                {
                    if ( (typeName == null || ( !string.IsNullOrEmpty( license.Namespace ) && typeName.StartsWith( license.Namespace, StringComparison.OrdinalIgnoreCase ) )) && 
                        (requiredLicenseTypes == null || Array.IndexOf( requiredLicenseTypes, license.LicenseType ) >= 0))
                        features.Add( license );

                    
                }

                return features;
            }
        }

        /// <summary>
        /// Running totals of granted features, plus the ids of redistribution licenses that
        /// contributed to them.
        /// </summary>
        [Serializable]
        internal class GrantedLicenseFeature
        {
            public LicensedFeatures LicensedFeatures;
            public readonly List<int> RedistributionLicenseIds = new List<int>();

            /// <summary>
            /// Features are only ever merged in with OR. The id of a LimitedRedistribution or
            /// CommercialRedistribution license is appended each time the license is added, so
            /// adding it twice lists it twice.
            /// </summary>
            public void Add( License license )
            {
                this.LicensedFeatures |= license.LicensedFeatures;
                switch ( license.LicenseType )
                {
                    case LicenseType.LimitedRedistribution:
                    case LicenseType.CommercialRedistribution:
                        this.RedistributionLicenseIds.Add( license.LicenseId );
                        break;
                }

            }

        }



    }
}
