/*
 * Decides which licensed product features the current process may use. The licenses come from keys
 * passed in by callers, from keys in the current-user and all-users registry hives, from generated
 * evaluation licenses, and from leases fetched over HTTP from license servers. Candidate licenses
 * wait in pending sets until a requirement is not met; TrySatisfyRequirement then loads them one
 * at a time, cached sources before downloads or full checks, and ORs each valid license's feature
 * bits into a LicenseFeatureContainer. Validation results and leases are cached under registry
 * keys so later runs can skip the work. Static methods register and unregister licenses in the
 * registry and manage evaluation mode, and each change bumps a registry timestamp that makes every
 * live instance rebuild its license list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.User.Metrics;
using System.Diagnostics;
using System.IO;
using MessageLocation = PostSharp.MessageLocation;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Instances can be called across application domains because the class derives from
    /// MarshalByRefObject. Current holds the process-wide manager, and every constructed instance
    /// is also tracked weakly in the static instances list so that registry changes reach it.
    /// LoadUserLicenses and OnRegistryChanged take the Sync lock before touching per-instance
    /// license state.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class UserLicenseManager : MarshalByRefObject
    {
        /// <summary>
        /// Returns the shared static dictionary itself, keyed by license unique id with the license
        /// string as value. It grows as IsRequirementSatisfied loads audited licenses and is
        /// emptied only by InitializeDirect.
        /// </summary>
        public static IDictionary<string,string> GetAuditableLicenses()
        {
            return auditedLicenses;
        }

        /// <summary>
        /// Registry value under the current-user settings key holding the date the evaluation
        /// started. TryOpenEvaluationMode writes it, and CreateEvaluationLicense and
        /// GetEvaluationPeriodStatus read it.
        /// </summary>
        private const string evaluationStartDateValueName = "Evaluation";
        /// <summary>
        /// Sentinel license strings. ParseLicenseString turns them into generated evaluation
        /// licenses instead of deserializing them, and the first one is what gets registered and
        /// unregistered to open and close evaluation mode.
        /// </summary>
        private const string evaluationLicenseString = "(Evaluation)";
        private const string expiredEvaluationLicenseString = "(ExpiredEvaluation)";
        /// <summary>
        /// An evaluation lasts 45 days from its start date, and a start date older than 120 days no
        /// longer counts, so GetEvaluationPeriodStatus reports New again.
        /// </summary>
        private static readonly TimeSpan evaluationPeriodDuration = TimeSpan.FromDays( 45 );
        private static readonly TimeSpan evaluationWaitingPeriodDuration = TimeSpan.FromDays( 120 );


        /// <summary>
        /// Feature bits granted by licenses this instance has loaded. The static container below
        /// accumulates the union across instances and serves as the fast path in
        /// IsRequirementSatisfied.
        /// </summary>
        private readonly LicenseFeatureContainer userLicensedFeatures = new LicenseFeatureContainer();
        private static readonly LicenseFeatureContainer userLicensedFeaturesLocal = new LicenseFeatureContainer();
        /// <summary>
        /// Audited licenses seen so far by any instance in the process.
        /// </summary>
        private static readonly Dictionary<string, string> auditedLicenses = new Dictionary<string, string>();
        /// <summary>
        /// License server URLs waiting for a lease. The first set is tried against the registry
        /// lease cache; the second, filled when no usable cached lease exists, is tried by
        /// downloading.
        /// </summary>
        private readonly HashSet<LicenseConfiguration> unusedLicenseServers = new HashSet<LicenseConfiguration>();
        private readonly HashSet<LicenseConfiguration> unusedUncachedLicenseServers = new HashSet<LicenseConfiguration>();

        /// <summary>
        /// License keys waiting to be validated. The first set is checked against the registry
        /// verification cache, or validated directly for internal licenses; keys without a cache
        /// entry move to the second set for a full check.
        /// </summary>
        private readonly HashSet<LicenseConfiguration> unusedLicenseKeys = new HashSet<LicenseConfiguration>();
        private readonly HashSet<LicenseConfiguration> unusedUncachedLicenseKeys = new HashSet<LicenseConfiguration>();

        /// <summary>
        /// Every configuration this instance knows about, loaded or still pending. Keys that fail
        /// validation are removed. UserLicenses exposes it read-only.
        /// </summary>
        private readonly List<LicenseConfiguration> userLicenses = new List<LicenseConfiguration>();

        private static RemotingAccessor<UserLicenseManager> current;

        /// <summary>
        /// Set once CheckIsProcessUnattended has run, so the unattended test is the first loading
        /// step in TrySatisfyRequirement and is not repeated after it completes.
        /// </summary>
        private bool isProcessUnattendedChecked;

        /// <summary>
        /// Newest license-change timestamp this instance has processed. OnRegistryChanged ignores
        /// any timestamp not later than this one, so a single change is not reloaded twice.
        /// </summary>
        private DateTime registryTimestamp = DateTime.MinValue;
        protected readonly object Sync = new object();

        /// <summary>
        /// Backing delegate for LicenseMessageEmitted, invoked handler by handler in
        /// EmitLicenseMessage.
        /// </summary>
        private EventHandler<LicenseEventArgs> licenseMessageEmittedClients;

        internal bool UnattendedCheckDisabled { get; set; }
        internal bool EvaluationLicenseExpired { get; private set; }
        private bool happyMondayDisabled;
        private RegistryChangeMonitor currentUserRegistryChangeMonitor;
        private readonly IList<LicenseConfiguration> userLicensesReadOnly;
        /// <summary>
        /// None until GrantAll runs. Afterwards GetReportedLicenseType reports this reason in place
        /// of any actual license.
        /// </summary>
        private ReportedLicenseType grantAllReason;

        public UserLicenseManager()
        {
            this.ClearLicenses();
            this.licenseLookedForInRegistry = false;
            // The read-only wrapper is a view over userLicenses rather than a copy, so later
            // additions and removals show through UserLicenses.
            this.userLicensesReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<LicenseConfiguration>( this.userLicenses );

            // Add the current instance to the list of instances.
            lock ( instancesLock )
            {
                // A fresh list is built and swapped in instead of editing the existing one.
                // NotifyLicenseChange enumerates instances without taking instancesLock, and an
                // enumeration already in progress keeps seeing the old, unchanged list. Dead
                // entries are pruned whenever a new instance is created.
                List<WeakReference> newInstanceList = new List<WeakReference>( instances.Count );

                foreach ( WeakReference weakReference in instances )
                {
                    // Add only the instances that are still alive.
                    if ( weakReference.IsAlive )
                        newInstanceList.Add( weakReference );
                }

                newInstanceList.Add( new WeakReference( this ) );

                instances = newInstanceList;
            }
        }

        /// <summary>
        /// Grants every feature when the process is unattended, unless UnattendedCheckDisabled is
        /// set. GrantAll throws if called a second time, so this depends on
        /// isProcessUnattendedChecked stopping TrySatisfyRequirement from calling it again.
        /// </summary>
        private void CheckIsProcessUnattended()
        {
            if (!UnattendedCheckDisabled && ProcessUtilities.IsCurrentProcessUnattended)
            {
                GrantAll( ReportedLicenseType.Unattended );
            }

            this.isProcessUnattendedChecked = true;
        }

        /// <summary>
        /// Returns null until Initialize, Initialize&lt;T&gt; or InitializeDirect has assigned it.
        /// The setter wraps the instance in a RemotingAccessor.
        /// </summary>
        [Obfuscation( Exclude = true )]
        public static UserLicenseManager Current
        {
            get
            {
                if (current != null)
                    return current.Value;
                else
                    return null;
            }
            internal set { current = new RemotingAccessor<UserLicenseManager>( value, false ); }
        }

        [Obfuscation( Exclude = true )]
        internal void DisableHappyMonday()
        {
            this.happyMondayDisabled = true;
        }

        /// <summary>
        /// Turns one raw string into a configuration, or returns null. A license server URL yields
        /// a configuration with no License object yet. The two evaluation sentinels yield generated
        /// evaluation licenses and force the source to Internal whatever the caller passed, which
        /// later makes TryLoadLicenseKey validate them without the verification cache. Anything
        /// else is cleaned and deserialized; the result is null when cleaning leaves only
        /// whitespace or deserialization returns nothing.
        /// </summary>
        private static LicenseConfiguration ParseLicenseString(string rawLicenseString, LicenseSource licenseSource)
        {
            if (IsLicenseServerUrl(rawLicenseString))
            {
                return new LicenseConfiguration(rawLicenseString, null, licenseSource);
            }
            else
            {
                string cleanedlicenseString;
                License license;
                if (rawLicenseString == evaluationLicenseString)
                {
                    cleanedlicenseString = rawLicenseString;
                    license = CreateEvaluationLicense( false );
                    licenseSource = LicenseSource.Internal;
                }
                else if (rawLicenseString == expiredEvaluationLicenseString)
                {
                    cleanedlicenseString = rawLicenseString;
                    license = CreateEvaluationLicense( true );
                    licenseSource = LicenseSource.Internal;
                }
                else
                {
                    cleanedlicenseString = License.CleanLicenseString( rawLicenseString );
                    if (string.IsNullOrWhiteSpace( cleanedlicenseString ))
                        return null;

                    license = License.Deserialize( cleanedlicenseString );
                }

                if (license == null)
                    return null;
                else
                    return new LicenseConfiguration( cleanedlicenseString, license, licenseSource );
            }
        }


        /// <summary>
        /// Pushes a new license-change timestamp to every live instance, then stores it in the
        /// registry. The timestamp is kept strictly increasing: if the stored value is 10:00:00.000
        /// and the clock reads that time or earlier, the new value becomes 10:00:00.001. Instances
        /// are updated before the registry write, so when the monitor fires for that write and
        /// rereads the same timestamp, OnRegistryChanged finds it already handled. Every exception
        /// is swallowed.
        /// </summary>
        private static void NotifyLicenseChange()
        {
            try
            {
                var newTimestamp = UserSettings.GetCurrentDateTime();
                var oldTimestamp = GetRegistryTimestamp();
                if (oldTimestamp >= newTimestamp)
                    newTimestamp = oldTimestamp.AddMilliseconds( 1 );

                foreach ( WeakReference weakReference in instances )
                {
                    UserLicenseManager liceseManager = (UserLicenseManager) weakReference.Target;
                    if (liceseManager != null)
                        liceseManager.OnRegistryChanged( newTimestamp );
                }

                SetRegistryTimestamp( newTimestamp );
            }
            catch
            {
            }
        }

        private static void SetRegistryTimestamp( DateTime dateTime )
        {
            using ( RegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                key.SetValueDateTime( @"LicenseTimestamp", dateTime );
            }
        }

        /// <summary>
        /// A missing value reads as DateTime.MinValue, so the first real change always compares as
        /// newer.
        /// </summary>
        private static DateTime GetRegistryTimestamp()
        {
            using ( RegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                return key.GetValueDateTime( @"LicenseTimestamp", DateTime.MinValue );
            }
        }

        public IList<LicenseConfiguration> UserLicenses
        {
            get { return this.userLicensesReadOnly; }
        }

        /// <summary>
        /// Only the license's features are merged here. The configuration is already in
        /// userLicenses, put there by AddUnusedLicenseConfiguration.
        /// </summary>
        private void AddUserLicense(LicenseConfiguration licenseConfiguration )
        {
            this.userLicensedFeatures.Add( licenseConfiguration.License );
        }

        /// <summary>
        /// Resets the loaded features and every pending set. grantAllReason and
        /// isProcessUnattendedChecked are left as they are.
        /// </summary>
        private void ClearLicenses()
        {
            // Clear features
            this.userLicensedFeatures.Clear();

            // Clear license list
            this.userLicenses.Clear();

            // Clear the lists of unused licenses.

            this.unusedLicenseKeys.Clear();
            this.unusedUncachedLicenseKeys.Clear();

            this.unusedLicenseServers.Clear();
            this.unusedUncachedLicenseServers.Clear();
        }

        /// <summary>
        /// Static entry point for a feature check. On the first call it checks the Hosting
        /// requirement. hostingFeatureChecked is set before that nested check because
        /// CheckHostingFeature calls back into this method, and the flag makes the nested call go
        /// straight to the requirement test instead of recursing. The static container then answers
        /// repeated requests; otherwise the instance loads licenses until the requirement is
        /// satisfied, and everything it loaded is merged into the static container and the audited
        /// list.
        /// </summary>
        internal static bool IsRequirementSatisfied( IMessageSink messageSink, UserLicenseManager licenseManager, bool cachedLicensesOnly, LicenseRequirement requirement, bool inherited = false )
        {
            if (!hostingFeatureChecked)
            {
                hostingFeatureChecked = true;
                if (!licenseManager.CheckHostingFeature(messageSink, cachedLicensesOnly))
                {
                    licenseManager.EmitLicenseMessage( new LicenseMessage( LicenseMessageKind.InsufficientLicense, "The Hosting feature is not covered by the current license.", SeverityType.Error, TimeSpan.Zero ) );
                    // Reset so that a later call checks Hosting again instead of trusting a failed
                    // result.
                    hostingFeatureChecked = false;
                    return false;
                }
            }

            // Fast path: features already loaded by any instance in this process.
            if (userLicensedFeaturesLocal.SatisfiesRequirement( requirement, inherited )) return true;
            bool result = licenseManager.TrySatisfyRequirement( messageSink, requirement, inherited, cachedLicensesOnly );
            // Merged even when the requirement failed, because loading may still have added other
            // features.
            userLicensedFeaturesLocal.AddAll( licenseManager.GetUserLicensedFeatures() );
            AddAuditedLicenses( userLicensedFeaturesLocal );
            return result;
        }

        private LicenseFeatureContainer GetUserLicensedFeatures()
        {
            return this.userLicensedFeatures;
        }

        internal static void AddAuditedLicenses(LicenseFeatureContainer licenseFeatureContainer)
        {
            foreach (var licenseKvp in licenseFeatureContainer.AuditedLicenses)
            {
                auditedLicenses[licenseKvp.Key] = licenseKvp.Value;
            }

        }

        /// <summary>
        /// Loads one more license source at a time and rechecks after each, so loading stops as
        /// soon as the requirement is met. Each pass tries, in order: the unattended check (once),
        /// cached or internal keys, then, unless cachedLicensesOnly is set, the lowest uncached
        /// key, and finally a license server lease. A successful lease only queues a key in
        /// unusedLicenseKeys, which a later pass validates. The loop ends when every source is
        /// exhausted.
        /// </summary>
        private bool TrySatisfyRequirement( IMessageSink messageSink, LicenseRequirement requirement, bool inherited, bool cachedLicensesOnly)
        {
            do
            {
                if ( this.userLicensedFeatures.SatisfiesRequirement( requirement, inherited ) )
                    return true;

                if (!this.isProcessUnattendedChecked)
                {
                    this.CheckIsProcessUnattended();
                    continue;
                }

                if ( this.TryLoadNextCachedOrInternalLicenseKey(messageSink))
                    continue;

                if ( cachedLicensesOnly )
                    return false;

                if (this.TryLoadLowestUncachedLicenseKey(messageSink))
                    continue;

                if ( this.TryGetLease(messageSink) )
                    continue;

                break;
            }
            while ( true );

            // Nothing found
            return false;
        }

        /// <summary>
        /// Virtual so a derived manager can change how Hosting is judged. The base version runs the
        /// static check for HostingRequirement, which at that point already sees
        /// hostingFeatureChecked set and skips the Hosting step.
        /// </summary>
        protected virtual bool CheckHostingFeature(IMessageSink messageSink, bool cachedLicensesOnly)
        {
            return IsRequirementSatisfied( messageSink, this, cachedLicensesOnly, HostingRequirement );
        }

        /// <summary>
        /// Feature bit 8 of the Business product. The all-ones mask stored by GrantAll covers it.
        /// </summary>
        protected static readonly LicenseRequirement HostingRequirement = new LicenseRequirement( LicensedProduct.Business, 8L, "Hosting" );

        /// <summary>
        /// True when either registry hive yields at least one parseable license string. Nothing is
        /// validated.
        /// </summary>
        public static bool HasUserRegistryLicense()
        {
            return GetUserLicenseKeysFromRegistry().Any();
        }

        public static bool IsLicenseServerUrl( string licenseString )
        {
            string errorMessage;
            return IsLicenseServerUrl( licenseString, out errorMessage );
        }

        /// <summary>
        /// Accepts only a well-formed absolute URI with the http or https scheme and an empty
        /// query, and puts the first broken rule in errorMessage. The no-query rule pairs with
        /// DownloadLease, which appends its own query only to strings containing no question mark.
        /// </summary>
        public static bool IsLicenseServerUrl( string licenseString, out string errorMessage )
        {
            if (!Uri.IsWellFormedUriString( licenseString, UriKind.Absolute ))
            {
                errorMessage = "Invalid URL.";
                return false;
            }

            Uri uri = new Uri( licenseString, UriKind.Absolute );
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                errorMessage = "Only HTTP and HTTPS are acceptable protocols.";
                return false;
            }

            if (!string.IsNullOrEmpty( uri.Query ))
            {
                errorMessage = "The URL cannot contain a query string.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        public static long GetCurrentMachineHash()
        {
            // Uses the MachineGuid value from the local-machine cryptography key, falling back to
            // the machine name when that value is missing or not a string. The result is reduced
            // to a 64-bit hash, which DownloadLease and NotifyLicenseRegistration format as hex.
            string machineId = Registry.GetValue( @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null ) as string ?? Environment.MachineName;

            return CryptoUtilities.ComputeStringHash64( machineId );
        }

        /// <summary>
        /// Deletes the whole lease cache subtree under the current-user settings, ignoring registry
        /// errors. It also empties the process-wide static feature container, so
        /// IsRequirementSatisfied cannot answer from features granted by a lease that has been
        /// discarded.
        /// </summary>
        private static void ClearLeaseCache()
        {
            try
            {
                using ( RegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
                {
                    key.DeleteSubKeyTree( leasedlicensesKeyName, false );
                }
            }
            catch ( System.SystemException )
            {
            }

            userLicensedFeaturesLocal.Clear();
        }

        private const string leasedlicensesKeyName = "LeasedLicenses";

        /// <summary>
        /// Tries the cached lease of every queued server first, moving on after each failure. A
        /// server whose cached lease is missing or expired is queued in
        /// unusedUncachedLicenseServers by TryGetCachedLease. Only when no cached server is left
        /// and cachedOnly is false does it download, one server per iteration, until one succeeds
        /// or the uncached set is empty. True means a leased license was queued for the caller to
        /// validate.
        /// </summary>
        private bool TryGetLease(IMessageSink messageSink, bool cachedOnly = false)
        {
            while ( true )
            {
                LicenseConfiguration licenseConfiguration;

                if (this.unusedLicenseServers.Count > 0)
                {
                    licenseConfiguration = this.unusedLicenseServers.PopFirst();
                    if (!this.TryGetLease(messageSink, licenseConfiguration, true))
                    {
                        // That license lease doesn't work. Try the next instance in unusedLicenseServers.
                        continue;
                    }

                    return true;
                }

                if (cachedOnly || this.unusedUncachedLicenseServers.Count <= 0)
                {
                    // Nothing found.
                    return false;
                }

                licenseConfiguration = this.unusedUncachedLicenseServers.PopFirst();
                if (this.TryGetLease(messageSink, licenseConfiguration, false))
                {
                    // Return true to indicate that the client should retry.
                    return true;
                }
            }
        }

        private bool TryGetLease( IMessageSink messageSink, LicenseConfiguration licenseConfiguration, bool cached )
        {
            // Each server has its own registry subkey under LeasedLicenses, named after its URL
            // string; the subkey's default value holds the serialized lease.
            using (RegistryKey key = UserSettings.OpenRegistryKey(false, true, leasedlicensesKeyName + @"\" + licenseConfiguration.LicenseString))
            {
                try
                {
                    LicenseLease licenseLease;

                    if (cached)
                    {
                        licenseLease = this.TryGetCachedLease(messageSink, licenseConfiguration, key, UserSettings.GetCurrentDateTime());
                    }
                    else
                    {
                        licenseLease = TryDownloadLease( messageSink, licenseConfiguration, key, UserSettings.GetCurrentDateTime() );
                    }

                    if (licenseLease == null)
                        return false;

                    License license = License.Deserialize(licenseLease.LicenseString);
                    if (license == null)
                        return false;

                    // A lease is accepted only when its license passes IsLicenseServerElligible;
                    // otherwise PS0149 is written and the server is not used.
                    if (!license.IsLicenseServerElligible())
                    {
                        if (messageSink != null)
                            messageSink.Write( LicensingMessageSource.Instance.CreateMessage( MessageLocation.Unknown, SeverityType.Warning, "PS0149", null, license.LicenseString ) );
                        return false;
                    }

                    // All is good.
                    licenseConfiguration.LicenseLease = licenseLease;
                    // The configuration now carries both lease and license and is queued as a
                    // pending key, so TryLoadLicenseKey validates the leased license like any
                    // other key.
                    licenseConfiguration.License = license;
                    this.unusedLicenseKeys.Add( licenseConfiguration );

                    return true;
                }
                catch (System.SystemException)
                {
                    if (messageSink != null)
                        messageSink.Write(LicensingMessageSource.Instance.CreateMessage(MessageLocation.Unknown, SeverityType.Error, "PS00148", null, "Error accessing the registry."));

                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the lease cached in the default value, with three outcomes. A missing, unreadable
        /// or past-EndTime lease clears the value and returns null. A lease past RenewTime but
        /// before EndTime triggers a download attempt, and the old lease is kept if that fails. Any
        /// other lease is returned as it is. For example, with RenewTime on day 5 and EndTime on
        /// day 10, day 7 tries a renewal but still works offline. Every null result queues the
        /// server for a later download.
        /// </summary>
        private LicenseLease TryGetCachedLease( IMessageSink messageSink, LicenseConfiguration licenseConfiguration, RegistryKey registryKey, DateTime now )
        {
            string rawLicenseLease = registryKey.GetValue( null ) as string;

            LicenseLease licenseLease = null;

            if (!string.IsNullOrEmpty(rawLicenseLease))
            {
                licenseLease = LicenseLease.Deserialize(rawLicenseLease);

                if (licenseLease == null || licenseLease.EndTime < now)
                {
                    // We have an expired or invalid license lease. Clear is.
                    registryKey.SetValue(null, "");
                    licenseLease = null;
                }
                else if (licenseLease.RenewTime < now)
                {
                    // Let's try a refresh.
                    LicenseLease newLicenseLease = TryDownloadLease(messageSink, licenseConfiguration, registryKey, now, true);
                    if (newLicenseLease != null)
                        licenseLease = newLicenseLease;
                }
            }

            if (licenseLease == null)
            {
                // We can download the license later
                this.unusedUncachedLicenseServers.Add(licenseConfiguration);
            }

            return licenseLease;

        }

        /// <summary>
        /// Downloads and caches a lease, returning null on any failure. A failed renewal is
        /// reported as an error and a failed first download only as a warning, both under PS00148
        /// with the exception text.
        /// </summary>
        private static LicenseLease TryDownloadLease(IMessageSink messageSink, LicenseConfiguration licenseConfiguration, RegistryKey registryKey, DateTime now, bool renewal = false)
        {
            LicenseLease licenseLease = null;
            // DownloadLease throws on every failure before the registry write below, so a failed
            // download or renewal leaves the cached value untouched.
            try
            {
                // Do the renewal.
                licenseLease = DownloadLease(licenseConfiguration.LicenseString);

                // Cache the license lease.
                string serializedLicenseLease = licenseLease.Serialize();
                registryKey.SetValue(null, serializedLicenseLease);
            }
            catch (Exception ex)
            {
                if (messageSink != null)
                    messageSink.Write(LicensingMessageSource.Instance.CreateMessage(MessageLocation.Unknown, renewal ? SeverityType.Error : SeverityType.Warning , "PS00148",
                        null, ex.Message));
            }

            return licenseLease;
        }

        /// <summary>
        /// A bare server URL has its trailing slashes trimmed and gets a fixed lease path plus a
        /// query carrying the user name, the machine name with the machine hash in hex, the
        /// product, and the build date in round-trip format. A URL that already contains a question
        /// mark is used as it is.
        /// </summary>
        private static LicenseLease DownloadLease(string url)
        {
            if (!url.Contains( "?" ))
            {
                url = url.TrimEnd( '/' );

                url += string.Format( "/Lease.ashx?user={0}&machine={1}-{2:x}&product={3}&buildDate={4:o}",
                    Environment.UserName, Environment.MachineName, GetCurrentMachineHash(), LicensedProduct.PostSharp30, ApplicationInfo.BuildDate );
            }

            string rawLicenseLease;
            try
            {
                rawLicenseLease = SystemServiceLocator.GetService<IWebClient>().DownloadString( url );

            }
            catch (WebException ex)
            {
                // An HTTP 403 becomes InvalidLicenseException carrying the response body as its
                // message; every other web error propagates unchanged.
                HttpWebResponse response = (HttpWebResponse) ex.Response;
                if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
                {
                    StreamReader sr = new StreamReader( response.GetResponseStream() );
                    throw new InvalidLicenseException( sr.ReadToEnd(), ex );
                }
                else
                {
                    throw;
                }
            }

            // The lease may be premature. Validation must fail in such case.

            LicenseLease licenseLease = LicenseLease.Deserialize(rawLicenseLease);
            if (licenseLease == null)
                throw new InvalidLicenseException( "The license server returned an invalid response." );

            return licenseLease;
        }

        /// <summary>
        /// Downloads a lease without caching it and validates its license. Every failure, thrown or
        /// not, comes back as false with a message. license holds the deserialized license, or null
        /// when deserialization failed or an exception was thrown.
        /// </summary>
        public static bool TestLicenseServer( string url, out string errorMessage, out License license )
        {
            try
            {
                LicenseLease licenseLease = DownloadLease( url );
                license = License.Deserialize( licenseLease.LicenseString );

                if (license == null)
                {
                    errorMessage = "The downloaded lease is invalid.";
                    return false;
                }

                if (!license.Validate( null, out errorMessage ))
                    return false;

                // All is good
                errorMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                license = null;
                return false;
            }
        }


        /// <summary>
        /// Raised from OnRegistryChanged, still inside the Sync lock, after the license list has
        /// been rebuilt.
        /// </summary>
        public event EventHandler Changed;


        /// <summary>
        /// Queues licenses without validating them; validation happens lazily in
        /// TrySatisfyRequirement. A non-empty licenseStrings array skips the registry, while null
        /// or an empty array reads both hives, at most once per instance. Entries whose cleaned
        /// string case-insensitively matches a known configuration are skipped. Strings that do not
        /// parse produce warning PS0301 and are dropped.
        /// </summary>
        public void LoadUserLicenses( string[] licenseStrings = null, LicenseSource source = LicenseSource.Programmatic, IMessageSink messageSink = null )
        {
            // Falls back to the ambient sink and then to a sink that discards everything, so the
            // warning below needs no null check.
            messageSink = messageSink ?? MessageSource.MessageSink ?? new NullMessageSink();


            lock (this.Sync)
            {
                bool readRegistry = true;

                if (licenseStrings != null)
                {
                    foreach (string rawLicenseString in licenseStrings)
                    {
                        string licenseString = License.CleanLicenseString(rawLicenseString);

                        // Set for every entry, skipped duplicates included, so any non-empty array
                        // turns off the registry read below.
                        readRegistry = false;

                        // Search exiting instance of the license.
                        if (this.userLicenses.Any( configuration => string.Equals( configuration.LicenseString, licenseString, StringComparison.OrdinalIgnoreCase ) ))
                            continue;

                        // Keywords match in any letter case. "none" or "clear" empty everything
                        // queued so far, including earlier strings in the same array, and disable
                        // the Upgrade step in TryLoadLicenseKey. "anonymous" queues a generated
                        // anonymous license.
                        switch (licenseString.ToLowerInvariant())
                        {
                            case "none":
                            case "clear":
                                this.DisableHappyMonday();
                                this.ClearLicenses();
                                continue;
                            case "anonymous":
                                this.AddUnusedLicenseConfiguration(new LicenseConfiguration(
                                    licenseString,
                                    new CoreLicense { LicenseType = LicenseType.Anonymous },
                                    source));
                                continue;
                        }

                        // The raw string is passed, not the cleaned one; ParseLicenseString cleans
                        // it itself.
                        LicenseConfiguration licenseConfiguration = ParseLicenseString(rawLicenseString, source);
                        if (licenseConfiguration == null)
                        {
                            messageSink.Write(LicensingMessageSource.Instance.CreateMessage(MessageLocation.Unknown, SeverityType.Warning, "PS0301", null, rawLicenseString));
                        }
                        else
                        {
                            this.AddUnusedLicenseConfiguration(licenseConfiguration);

                        }
                    }
                    
                }

                // licenseLookedForInRegistry limits the initial registry load to once per
                // instance; later reloads come only through OnRegistryChanged.
                if (readRegistry && !this.licenseLookedForInRegistry)
                {
                    this.licenseLookedForInRegistry = true;
                    this.LoadLicensesFromRegistry();
                }
            }
        }

        /// <summary>
        /// Collects the single LicenseKey value and then every value under the LicenseKeys subkey
        /// of the chosen hive, tagging each with that hive as its source. Unparseable entries are
        /// skipped, a missing settings key gives an empty list, and a registry error returns
        /// whatever was collected before it.
        /// </summary>
        private static List<LicenseConfiguration> GetUserLicenseKeysFromRegistry(bool allUsers)
        {
            LicenseSource source = allUsers ? LicenseSource.AllUsersRegistry : LicenseSource.CurrentUserRegistry;

            List<LicenseConfiguration> licenseConfigurations = new List<LicenseConfiguration>();
            using ( RegistryKey key = UserSettings.OpenRegistryKey( allUsers, false ) )
            {
                if (key == null)
                    return licenseConfigurations;

                try
                {

                    string rawLicenseString;
                    LicenseConfiguration licenseConfiguration;

                    rawLicenseString = (string) key.GetValue( @"LicenseKey", null );
                    licenseConfiguration = ParseLicenseString( rawLicenseString, source );
                    if (licenseConfiguration != null)
                        licenseConfigurations.Add( licenseConfiguration );

                    // Load registered licenses
                    using ( RegistryKey licenseKeysKey = key.OpenSubKey( "LicenseKeys" ) )
                    {
                        // Registered licenses

                        if (licenseKeysKey != null)
                        {
                            foreach (string registeredLicense in licenseKeysKey.GetValueNames())
                            {
                                rawLicenseString = licenseKeysKey.GetValue( registeredLicense, null ) as string;

                                licenseConfiguration = ParseLicenseString( rawLicenseString, source );
                                if (licenseConfiguration != null)
                                    licenseConfigurations.Add( licenseConfiguration );
                            }
                        }
                    }

                    return licenseConfigurations;
                }
                catch ( SystemException )
                {
                    return licenseConfigurations;
                }
            }
        }


        /// <summary>
        /// Routes a configuration to the pending server set or the pending key set, depending on
        /// whether its string is a server URL, and records it in userLicenses either way.
        /// </summary>
        private void AddUnusedLicenseConfiguration(LicenseConfiguration licenseConfiguration)
        {

            // Connect the license
            if (licenseConfiguration.IsLicenseServerUrl)
            {
                this.unusedLicenseServers.Add(licenseConfiguration);
            }
            else
            {
                this.unusedLicenseKeys.Add(licenseConfiguration);
            }

            this.userLicenses.Add(licenseConfiguration);
        }

        private static IEnumerable<LicenseConfiguration> GetUserLicenseKeysFromRegistry()
        {
            // Current-user entries come first. Union drops duplicates according to
            // LicenseConfiguration's equality and keeps the first occurrence.
            return GetUserLicenseKeysFromRegistry( false ).Union( GetUserLicenseKeysFromRegistry( true ) );
        }


        /// <summary>
        /// Pops pending keys until one loads. TryLoadLicenseKey moves a key without a cache entry
        /// to the uncached set and drops an invalid one, so each iteration shrinks this set.
        /// </summary>
        private bool TryLoadNextCachedOrInternalLicenseKey(IMessageSink messageSink)
        {
            while ( this.unusedLicenseKeys.Count > 0 )
            {
                LicenseConfiguration licenseConfiguration = this.unusedLicenseKeys.PopFirst();
                if (this.TryLoadLicenseKey( messageSink, licenseConfiguration, true ))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the lowest-ranked uncached key first. A candidate replaces the current minimum
        /// when the minimum's type is better than the candidate's, so ties keep the first key
        /// enumerated. With keys of types X, Y and Y, where X is better than Y, the first Y key is
        /// tried first. Each tried key is removed from the set, so a failing key is not retried.
        /// </summary>
        private bool TryLoadLowestUncachedLicenseKey(IMessageSink messageSink)
        {
            while ( this.unusedUncachedLicenseKeys.Count > 0 )
            {
                // Find the minimal license.
                LicenseConfiguration minimalLicenseConfiguration = null;
                foreach ( LicenseConfiguration licenseConfiguration in this.unusedUncachedLicenseKeys )
                {
                    if ( minimalLicenseConfiguration == null || LicenseTypeExtensions.IsBetterThan( minimalLicenseConfiguration.License.LicenseType, licenseConfiguration.License.LicenseType ) )
                    {
                        minimalLicenseConfiguration = licenseConfiguration;
                    }
                }

                this.unusedUncachedLicenseKeys.Remove( minimalLicenseConfiguration );

                if ( this.TryLoadLicenseKey( messageSink, minimalLicenseConfiguration, false ) )
                    return true;
            }

            return false;
        }

        // Validates a license key.
        private bool TryLoadLicenseKey( IMessageSink messageSink, LicenseConfiguration licenseConfiguration, bool cached )
        {
            License license = licenseConfiguration.License;
            // Server configurations reach this method only after TryGetLease has set License, so
            // this fires for a configuration with no license object.
            if ( license == null )
                throw new AssertionFailedException( "License not set." );

            List<string> errors = new List<string>();

            bool valid;
            if ( licenseConfiguration.Source != LicenseSource.Internal )
            {
                LicenseSetData licenseSetData;

                License[] licenses = new[] { license };

                string hash = LicenseSetData.GetHash( license.LicenseString );

                if ( cached )
                {
                    licenseSetData = LicenseSetData.GetCachedLicenseSetDataFromHash( licenses, hash );
                    if ( licenseSetData == null )
                    {
                        this.unusedUncachedLicenseKeys.Add( licenseConfiguration );
                        return false;
                    }
                }
                else
                {
                    // Note that we are not writing Path and LastWriteTime values. They apply to file licenses, not string licenses.
                    // LastVerificationTime is still used.
                    licenseSetData = new LicenseSetData( licenses, null, hash );
                }

                valid = licenseSetData.Verify( null, messageSink, errors );
            }
            else
            {
                string error;
                valid = license.Validate( null, out error );
                
                if (!valid)
                    errors.Add( error );
            }

            // An invalid key emits an Invalid warning and leaves userLicenses, so it no longer
            // affects GetReportedLicenseType. A failed evaluation license also sets
            // EvaluationLicenseExpired.
            if (!valid)
            {
                if (license.IsEvaluationLicense())
                    EvaluationLicenseExpired = true;

                this.EmitLicenseMessage(
                    new LicenseMessage( LicenseMessageKind.Invalid, string.Format( "Your license for {0} is invalid: {1}", license.LicenseUniqueId, string.Join( " ", errors ) ), SeverityType.Warning, TimeSpan.FromHours( 1 ) ) );
                this.userLicenses.Remove( licenseConfiguration );
                return false;
            }

            // Upgrade license.
            if (!this.happyMondayDisabled)
                license.Upgrade();

            this.AddUserLicense( licenseConfiguration );
            this.OnUserLicenseLoaded( license );
            return true;
        }

        /// <summary>
        /// Loads licenses into a new base manager and publishes it as Current.
        /// </summary>
        public static void Initialize( params string[] userLicenseKeys )
        {
            Initialize<UserLicenseManager>( userLicenseKeys );
        }


        /// <summary>
        /// Current is assigned only after LoadUserLicenses returns, so it never points to a manager
        /// whose list is still being filled. Called with no keys, params passes an empty array,
        /// which makes the manager read the registry.
        /// </summary>
        public static void Initialize<T>( params string[] userLicenseKeys ) where T : UserLicenseManager, new()
        {
            T licenseManager = new T();
            licenseManager.LoadUserLicenses( userLicenseKeys );
            Current = licenseManager;
        }

        /// <summary>
        /// Publishes a new manager without loading any license and resets the static caches.
        /// Setting hostingFeatureChecked means IsRequirementSatisfied no longer runs the Hosting
        /// check.
        /// </summary>
        [Obfuscation( Exclude = true )]
        internal static void InitializeDirect<T>() where T: UserLicenseManager, new()
        {
            Current = new T();

            hostingFeatureChecked = true;

            userLicensedFeaturesLocal.Clear();
            auditedLicenses.Clear();
        }

        /// <summary>
        /// Watches the current-user settings key by the name RegistryKey.ToString reports. The
        /// change handler rereads the stored timestamp because the monitor's event carries none.
        /// </summary>
        internal void StartMonitorRegistry()
        {
            string currentUserRegistryKey;
            using ( RegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                currentUserRegistryKey = key.ToString();
            }

            this.currentUserRegistryChangeMonitor = new RegistryChangeMonitor( RegistryChangeMonitor.HKEY_CURRENT_USER, currentUserRegistryKey, false );
            this.currentUserRegistryChangeMonitor.Changed += this.OnRegistryChanged;
        }

        /// <summary>
        /// Under Sync, rebuilds the license list only for a timestamp newer than the last one
        /// handled, then raises Changed. The rebuild empties the loaded features, so the next
        /// requirement check loads licenses again.
        /// </summary>
        private void OnRegistryChanged( DateTime timestamp )
        {
            lock ( this.Sync )
            {
                if (this.registryTimestamp >= timestamp)
                    // Already handled.
                    return;

                // Let's wait a little so that Windows personal changes are effective before we reload licenses.
                Thread.Sleep( 1 );

                this.registryTimestamp = timestamp;


                this.LoadLicensesFromRegistry();

                this.Changed?.Invoke( this, EventArgs.Empty );
            }
        }

        private void OnRegistryChanged( object sender, EventArgs e )
        {
            // We have a timestamp but no event. Let's refetch the timestamp.
            DateTime timestamp = GetRegistryTimestamp();
            // An unchanged stored timestamp makes this a no-op, so registry edits that are not
            // license changes trigger no reload.
            this.OnRegistryChanged( timestamp );
        }

        /// <summary>
        /// Rebuilds the pending sets from the current registry contents plus every configuration
        /// that did not come from a registry hive. Programmatic and internal keys therefore survive
        /// a reload, while keys removed from the registry disappear. Everything loaded before is
        /// discarded, and all configurations return to the pending state.
        /// </summary>
        private void LoadLicensesFromRegistry()
        {
            List<LicenseConfiguration> licenseConfigurations = new List<LicenseConfiguration>( GetUserLicenseKeysFromRegistry() );

            // Preserve input from command line or configuration
            licenseConfigurations.AddRange( this.userLicenses.Where( l => l.Source != LicenseSource.AllUsersRegistry && l.Source != LicenseSource.CurrentUserRegistry ) );

            // Clear lists.
            this.userLicensedFeatures.Clear();
            this.userLicenses.Clear();
           
            this.unusedLicenseKeys.Clear();
            this.unusedUncachedLicenseKeys.Clear();
            this.unusedLicenseServers.Clear();
            this.unusedUncachedLicenseServers.Clear();

            foreach (LicenseConfiguration licenseConfiguration in licenseConfigurations)
            {
                this.AddUnusedLicenseConfiguration(licenseConfiguration);
            }


        }

        /// <summary>
        /// Explicit accessors keep the handlers in licenseMessageEmittedClients, so
        /// EmitLicenseMessage can call each one on its own and remove any that throws.
        /// </summary>
        [Obfuscation( Exclude = true )]
        internal event EventHandler<LicenseEventArgs> LicenseMessageEmitted
        {
            [Obfuscation( Exclude = true )]
            add { this.licenseMessageEmittedClients += value; }
            [Obfuscation( Exclude = true )]
            remove { this.licenseMessageEmittedClients -= value; }
        }


        private void OnUserLicenseLoaded(License license)
        {
            this.EmitLicenseMessage( license.GetMessage() );
        }

        /// <summary>
        /// Drops null messages and messages with severity None. Handlers run one at a time from a
        /// snapshot of the invocation list. A handler that throws is unsubscribed and the others
        /// still run, so one failing listener cannot stop the rest or the license loading that
        /// called this.
        /// </summary>
        internal void EmitLicenseMessage(LicenseMessage licenseMessage)
        {
            if (licenseMessage == null || licenseMessage.Severity == SeverityType.None)
                return;

            if ( this.licenseMessageEmittedClients != null )
            {
                LicenseEventArgs licenseEventArgs = new LicenseEventArgs( licenseMessage );

                foreach ( EventHandler<LicenseEventArgs> handler in licenseMessageEmittedClients.GetInvocationList() )
                {
                    try
                    {
                        handler( this, licenseEventArgs );
                    }
                    catch
                    {
                        // Try to remove offending handler for future calls.
                        this.licenseMessageEmittedClients -= handler;
                    }
                }
            }
        }

        /// <summary>
        /// An expired license is placed entirely in the past: created on day D, it ends on D-1 and
        /// starts 45 days before that. Otherwise the start is the stored evaluation date, or today
        /// if none is stored (nothing is written here). The end is 45 days after the start, or 30
        /// days after the build date on a prerelease build.
        /// </summary>
        private static CoreLicense CreateEvaluationLicense( bool expired )
        {
            DateTime evaluationStartDate;
            DateTime evaluationEndDate;

            if ( expired )
            {
                DateTime now = DateTime.Now;
                evaluationEndDate = now.AddDays( -1 );
                evaluationStartDate = evaluationEndDate - evaluationPeriodDuration;
            }
            else
            {
                // Start the  evaluation license.
                using ( RegistryKey registryKey = UserSettings.OpenRegistryKey( false, true ) )
                {
                    DateTime? startDateValue = registryKey.GetValueDateTime( evaluationStartDateValueName );
                    evaluationStartDate = startDateValue ?? UserSettings.GetCurrentDateTime().Date;
                    evaluationEndDate = UserSettings.IsPrerelease? BuildInfo.BuildDate.AddDays(30) : evaluationStartDate + evaluationPeriodDuration;
                }
            }

            CoreLicense license = new CoreEvaluationLicense( evaluationStartDate, evaluationEndDate );
            return license;
        }

        /// <summary>
        /// Writes a license into one hive. It returns false only when the string is null or does
        /// not parse or validate; server URLs skip validation. The lease cache is cleared even
        /// before the null check. On success it may report the license type and always notifies
        /// live instances.
        /// </summary>
        internal static bool RegisterLicense( string newLicenseString, bool allUsers )
        {
#pragma warning disable 618
            ClearLeaseCache();
#pragma warning restore 618

            if ( newLicenseString == null )
                return false;

            // Evaluation mode is always left first, so registering any real license ends it.
            // Registering the sentinel itself, as TryOpenEvaluationMode does, therefore removes
            // and re-adds it.
            UnregisterLicense( evaluationLicenseString, false );

            LicenseConfiguration newLicenseConfiguration = ParseLicenseString( newLicenseString, LicenseSource.Programmatic );

            if ( newLicenseConfiguration == null || (!newLicenseConfiguration.IsLicenseServerUrl && !newLicenseConfiguration.License.Validate( null, out string errorMessage )) )
                return false;

            // A server URL has no License yet and is treated as a PostSharp30 entry.
            LicensedProduct newLicenseProduct = newLicenseConfiguration.IsLicenseServerUrl ? LicensedProduct.PostSharp30 : newLicenseConfiguration.License.Product;

            string licenseToRegister = null;

            // Other products keep one license each. Every registered license of the same product
            // is unregistered from the hive it lives in, and the new string always goes to the
            // LicenseKeys list.
            if ( newLicenseProduct != LicensedProduct.PostSharp30 )
            {
                // Remove any license of the same product.
                foreach ( LicenseConfiguration configuration in GetUserLicenseKeysFromRegistry() )
                {
                    if ( configuration.License != null && configuration.License.Product == newLicenseProduct )
                        UnregisterLicense( configuration.License.LicenseString, configuration.Source == LicenseSource.AllUsersRegistry );
                }

                licenseToRegister = newLicenseString;
            }

            // An all-users registration removes the same string from the current-user hive so it
            // is not kept twice.
            if ( allUsers )
            {
                UnregisterLicense( newLicenseString, false );
            }

            if ( newLicenseProduct == LicensedProduct.PostSharp30 )
            {
                // Maintain the old location.
                using ( RegistryKey key = UserSettings.OpenRegistryKey( allUsers, true ) )
                {
                    using ( RegistryKey licensesKey = GetLicenseRegistryKey( allUsers ) )
                    {
                        // Logic for backward compatibility with the old gesture of registering a license with the date at the command line.

                        LicenseConfiguration highestLicenseConfiguration = GetHighestPs30LicenseFromRegistry( allUsers, newLicenseConfiguration, out var newLicenseRegisteredAlready );

                        if ( !newLicenseRegisteredAlready )
                        {
                            if ( highestLicenseConfiguration == newLicenseConfiguration )
                            {
                                string oldLicenseString = key.GetValue( "LicenseKey", "" ).ToString();
                                if ( oldLicenseString != "" )
                                {
                                    UnregisterLicense( oldLicenseString, allUsers );
                                    licenseToRegister = oldLicenseString;
                                }

                                key.SetValue( "LicenseKey", newLicenseString );
                            }
                            else
                            {
                                licenseToRegister = newLicenseString;
                            }
                        }
                    }
                }
            }

            if ( licenseToRegister != null )
            {
                using ( RegistryKey subkey = GetLicenseRegistryKey( allUsers ) )
                {
                    // Values are named by consecutive integers and the first unused name is taken.
                    // With 0 and 2 present the license goes to 1; with 0 and 1 present it goes to
                    // 2.
                    int index = 0;
                    while ( subkey.GetValue( index.ToString() ) != null )
                    {
                        index++;
                    }

                    subkey.SetValue( index.ToString(), licenseToRegister );
                }
            }

            // Report the registration.
            if ( UserSettings.UsageReportingAction == ReportingAction.Yes )
            {
                ReportedLicenseType reportedLicenseType = newLicenseConfiguration.IsLicenseServerUrl
                    ? ReportedLicenseType.LicenseServerUnknown
                    : newLicenseConfiguration.License.GetReportedLicenseType();

                ReportRegisteredLicense( reportedLicenseType );
            }

            // Notify changes.
            NotifyLicenseChange();

            return true;
        }

        /// <summary>
        /// Initializes LicenseRegistration on first use, stores the enum name of the type and
        /// flushes at once.
        /// </summary>
        public static void ReportRegisteredLicense( ReportedLicenseType reportedLicenseType )
        {
            if ( !LicenseRegistration.Enabled )
                LicenseRegistration.Initialize();

            LicenseRegistration.ReportedLicenseType.Value = reportedLicenseType.ToString();
            LicenseRegistration.Flush( true );
        }

        private static LicenseConfiguration GetHighestPs30LicenseFromRegistry( bool allUsers )
        {
            return GetHighestPs30LicenseFromRegistry( allUsers, null, out _ );
        }


        /// <summary>
        /// Considers only server URLs and PostSharp30 licenses from one hive, with newLicense
        /// appended last. The first server URL found wins outright and ends the scan. Otherwise the
        /// best LicenseType wins, and earlier entries win ties. If a registered entry has exactly
        /// the same string as newLicense (case-sensitive), the result is null and
        /// newLicenseRegisteredAlready is set; entries after a server URL are not compared, because
        /// the scan stops there.
        /// </summary>
        private static LicenseConfiguration GetHighestPs30LicenseFromRegistry(bool allUsers, LicenseConfiguration newLicense, out bool newLicenseRegisteredAlready)
        {
            List<LicenseConfiguration> licenseConfigurations = GetUserLicenseKeysFromRegistry( allUsers );

            if (newLicense != null)
            {
                licenseConfigurations.Add( newLicense );
            }

            LicenseConfiguration highestLicenseConfiguration = null;
            foreach ( LicenseConfiguration configuration in licenseConfigurations )
            {
                if (configuration.IsLicenseServerUrl || configuration.License.Product == LicensedProduct.PostSharp30)
                {
                    // newLicense is itself in the list, so ReferenceEquals stops it from matching
                    // itself.
                    if (newLicense != null && !ReferenceEquals( configuration, newLicense ) && configuration.LicenseString == newLicense.LicenseString)
                    {
                        // We already added this license.
                        newLicenseRegisteredAlready = true;
                        return null;
                    }

                    if (highestLicenseConfiguration == null)
                    {
                        highestLicenseConfiguration = configuration;

                        if (highestLicenseConfiguration.IsLicenseServerUrl)
                            break;
                    }
                    else
                    {
                        if (configuration.IsLicenseServerUrl)
                        {
                            highestLicenseConfiguration = configuration;
                            break;
                        }
                        else if (LicenseTypeExtensions.IsBetterThan( configuration.License.LicenseType, highestLicenseConfiguration.License.LicenseType ))
                        {
                            highestLicenseConfiguration = configuration;
                        }
                    }
                }
            }

            newLicenseRegisteredAlready = false;
            return highestLicenseConfiguration;
        }

        /// <summary>
        /// Removes every registration of the string from one hive and reports whether any was
        /// found.
        /// </summary>
        public static bool UnregisterLicense( string license, bool allUsers )
        {
            return UnregisterLicense( license, allUsers, false );
        }

        /// <summary>
        /// Clears the lease cache even when nothing is found or license is null. Matches in the
        /// LicenseKeys list are compared case-insensitively, and all of them are deleted. Live
        /// instances are notified only when something was removed.
        /// </summary>
        private static bool UnregisterLicense( string license, bool allUsers, bool standardLocationOnly )
        {
            bool found = false;

#pragma warning disable 618
            ClearLeaseCache();
#pragma warning restore 618

            if ( license == null )
                return false;

            // Check the standard registry location for backward compatibility.
            if ( !standardLocationOnly )
            {
                using ( RegistryKey key = UserSettings.OpenRegistryKey( allUsers, true ) )
                {
                    // The LicenseKey value must match exactly, case included. When it does, the
                    // value is deleted and the highest remaining PostSharp30 or server entry in
                    // the hive is promoted. That entry is first removed from the LicenseKeys list,
                    // with standardLocationOnly keeping the inner call away from LicenseKey, and
                    // is then registered again through RegisterLicense.
                    if ( key != null && (key.GetValue( "LicenseKey" ) as string) == license )
                    {
                        found = true;
                        key.DeleteValue( "LicenseKey", false );
                        
                        // Set another license as LicenseKey

                        LicenseConfiguration replacementLicenseConfiguration = GetHighestPs30LicenseFromRegistry( allUsers );

                        if ( replacementLicenseConfiguration != null )
                        {
                            UnregisterLicense( replacementLicenseConfiguration.LicenseString, allUsers, true );
                            RegisterLicense( replacementLicenseConfiguration.LicenseString, allUsers );

                        }
                    }
                }

            }

            // Unregister the key from the licenses key.
            using ( RegistryKey licenseKeysKey = GetLicenseRegistryKey( allUsers, true ) )
            {
                if ( licenseKeysKey != null )
                {
                    foreach ( string registeredLicense in licenseKeysKey.GetValueNames() )
                    {
                        string registeredLicenseString = licenseKeysKey.GetValue( registeredLicense ) as string;
                        if ( registeredLicenseString != null && string.Equals( registeredLicenseString, license, StringComparison.OrdinalIgnoreCase ) )
                        {
                            found = true;
                            licenseKeysKey.DeleteValue( registeredLicense, false );
                        }
                    }
                }
            }

            if ( found )
                NotifyLicenseChange();

            return found;
        }

        /// <summary>
        /// Writable by default because both registration paths modify this subkey.
        /// </summary>
        internal static RegistryKey GetLicenseRegistryKey( bool allUsers, bool writable = true )
        {
            return UserSettings.OpenRegistryKey( allUsers, writable, "LicenseKeys" );
        }

        /// <summary>
        /// 64-bit hash of the user name. NotifyLicenseRegistration sends it in hex in place of the
        /// name.
        /// </summary>
        internal static long GetCurrentUserHash()
        {
            return CryptoUtilities.ComputeStringHash64( Environment.UserName );
        }

        /// <summary>
        /// Process-wide flag for the one-time Hosting check in IsRequirementSatisfied;
        /// InitializeDirect also sets it.
        /// </summary>
        private static bool hostingFeatureChecked = false;
        /// <summary>
        /// Weak references to every constructed manager, so NotifyLicenseChange can reach them
        /// without keeping them alive. The constructor replaces the whole list under instancesLock.
        /// </summary>
        private static List<WeakReference> instances = new List<WeakReference>();
        private static readonly object instancesLock = new object();
        private bool licenseLookedForInRegistry;

        /// <summary>
        /// Wraps one set of licenses, from a string or a file, together with its verification cache
        /// entry under LicenseCache in the current-user settings. The cache records when the set
        /// last validated and, for files, the path and write time, so Verify can skip validation
        /// for two hours after a success.
        /// </summary>
        internal class LicenseSetData
        {
            private readonly LicenseFeatureContainer combinedFeatures = new LicenseFeatureContainer();

            private readonly License[] licenses;

            // hash is a lower-case string representation of the MD5 hash computed from the license string or from the path of the license file.
            private readonly string hash;

            // path is the physical path to the license file.
            private readonly string path;

            // lastWriteTime is the last modified time of the file identified by path.
            public readonly DateTime LastWriteTime;

            // lastVerificationTime is the last time that the set of licenses has been succesfully verified, or DateTime.MinValue if it has never been verified or if the last verification failed.
            private readonly DateTime lastVerificationTime;


            /// <summary>
            /// Starts with no write time and no verification time, so the first Verify always
            /// validates.
            /// </summary>
            public LicenseSetData( License[] licenses, string path, string hash )
                : this( licenses, path, hash, DateTime.MinValue, DateTime.MinValue )
            {

            }

            private LicenseSetData( License[] licenses, string path, string hash, DateTime lastWriteTime, DateTime lastVerificationTime )
            {
                this.hash = hash;
                this.licenses = licenses;
                this.lastVerificationTime = lastVerificationTime;
                this.path = path;
                this.LastWriteTime = lastWriteTime;

                // Add licenses to the combined container
                foreach (License license in licenses)
                {
                    this.combinedFeatures.Add( license );
                }
            }

            /// <summary>
            /// Builds a set carrying the cached verification time for the hash. Returns null when
            /// the cache key cannot be opened, when no time is stored, when the stored time is
            /// later than now, or on a registry error; TryLoadLicenseKey treats null as not cached.
            /// </summary>
            public static LicenseSetData GetCachedLicenseSetDataFromHash( License[] licenses, string hash )
            {
                try
                {
                    RegistryKey cacheRegistryKey = OpenCacheRegistryKey( hash, true );
                    if ( cacheRegistryKey == null )
                        return null;

                    using ( cacheRegistryKey )
                    {
                        DateTime? lastVerificationTime = cacheRegistryKey.GetValueDateTime( @"LastVerificationTime" );

                        if (lastVerificationTime == null || lastVerificationTime.Value > UserSettings.GetCurrentDateTime())
                            return null;

                        return new LicenseSetData(licenses, null, hash, DateTime.MinValue, lastVerificationTime.Value);
                    }
                }
                catch ( SystemException )
                {
                    return null;
                }
            }

            /// <summary>
            /// Reuses the cached verification time only when the entry was written for the same
            /// canonical path, the file's write time is unchanged, and the stored time is not in
            /// the future. Any mismatch or registry error yields a set with the current write time
            /// and no verification time, which forces a full check. Editing the file therefore
            /// always invalidates the cached result.
            /// </summary>
            public static LicenseSetData GetLicenseSetDataFromPath( License[] licenses, string path )
            {
                DateTime pathWriteTime = new FileInfo( path ).LastWriteTime;
                string hash = GetHash( GetCanonicalPath( path ) );

                try
                {
                    RegistryKey cacheRegistryKey = OpenCacheRegistryKey( hash, true );
                    if ( cacheRegistryKey != null )
                    {
                        using ( cacheRegistryKey )
                        {
                            string storedCanonicalPath = cacheRegistryKey.GetValue( @"Path" ) as string;
                            if (storedCanonicalPath != null && string.Equals( GetCanonicalPath( path ), GetCanonicalPath( storedCanonicalPath ) ))
                            {
                                DateTime? lastWriteTime = cacheRegistryKey.GetValueDateTime( @"LastWriteTime" );
                                if (lastWriteTime != null && lastWriteTime.Value == pathWriteTime)
                                {
                                    DateTime? lastVerificationTime = cacheRegistryKey.GetValueDateTime( @"LastVerificationTime" );

                                    if (lastVerificationTime != null && lastVerificationTime.Value <= UserSettings.GetCurrentDateTime())
                                    {
                                        LicenseSetData prototype = new LicenseSetData(licenses, path, hash, lastWriteTime.Value, lastVerificationTime.Value);
                                        return prototype;
                                    }
                                }
                            }
                        }
                    }

                }
                catch ( SystemException )
                {
                }

                return new LicenseSetData(licenses, path, hash, pathWriteTime, DateTime.MinValue);
            }

            /// <summary>
            /// A success stamps the current time, plus the path and write time for file-based sets.
            /// A failure deletes the cache entry, so the next run validates again. Registry errors
            /// are ignored and leave the cache as it was.
            /// </summary>
            private void SetVerificationResult( bool valid )
            {
                try
                {
                    RegistryKey cacheRegistryKey = OpenCacheRegistryKey( hash, true );

                    if (valid)
                    {
                        if ( cacheRegistryKey != null )
                        {
                            using ( cacheRegistryKey )
                            {
                                if ( path != null )
                                {
                                    cacheRegistryKey.SetValue( "Path", path );
                                    cacheRegistryKey.SetValueDateTime( "LastWriteTime", LastWriteTime );
                                }

                                cacheRegistryKey.SetValueDateTime( @"LastVerificationTime", UserSettings.GetCurrentDateTime() );
                            }
                        }
                    }
                    else
                    {
                        if (cacheRegistryKey != null)
                        {
                            // The key is closed before its subkey is deleted through the parent
                            // key.
                            cacheRegistryKey.Close();
                            DeleteCacheRegistryKey( hash );
                        }
                    }
                }
                catch ( SystemException )
                {
                }
            }

            /// <summary>
            /// Skips validation when the last success is at most two hours old, except on a random
            /// 1% of calls, which revalidate anyway. With a success 90 minutes ago, about 99 calls
            /// in 100 return true at once. Otherwise every license is validated, each failure is
            /// written as PS0146 and added to errors, and the outcome goes back to the cache.
            /// </summary>
            public bool Verify( byte[] publicKeyToken, IMessageSink messageSink, List<string> errors = null )
            {
                // Check if the verification was performed recently
                if (UserSettings.GetCurrentDateTime().Subtract( this.lastVerificationTime ).TotalHours <= 2 && new Random().NextDouble() >= 0.01)
                    return true;

                // Check that the license is valid.
                bool success = true;

                foreach ( License license in this.licenses )
                {
                    if ( !license.Validate( publicKeyToken, out string validationErrorMessage ) )
                    {
                        success = false;

                        // Emit a validation error.
                        if ( messageSink != null )
                            messageSink.Write( LicensingMessageSource.Instance.CreateMessage( MessageLocation.Unknown, SeverityType.Error, "PS0146", null, license.LicenseUniqueId, path, validationErrorMessage ) );

                        if ( errors != null )
                            errors.Add( validationErrorMessage );
                    }
                }

                this.SetVerificationResult( success );

                return success;
            }

            /// <summary>
            /// One cache subkey per hash under LicenseCache in the current-user settings.
            /// </summary>
            private static RegistryKey OpenCacheRegistryKey( string hash, bool writable )
            {
                return UserSettings.OpenRegistryKey( false, writable, string.Format( @"LicenseCache\{0}", hash ) );
            }

            private static void DeleteCacheRegistryKey( string hash )
            {
                using ( RegistryKey key = UserSettings.OpenRegistryKey( false, true, @"LicenseCache" ) )
                {
                    key.DeleteSubKey( hash, false );
                }
            }

            /// <summary>
            /// Full path lowered with the invariant culture, so spellings that differ only in
            /// letter case or relative form map to the same cache entry.
            /// </summary>
            public static string GetCanonicalPath( string path )
            {
                return Path.GetFullPath( path ).ToLowerInvariant();
            }

            /// <summary>
            /// MD5 of the UTF-8 bytes of the string after Unicode normalization (Form C by
            /// default), written as 32 lowercase hex digits, two per byte.
            /// </summary>
            public static string GetHash( string s )
            {
                byte[] hashBytes;

                using ( MD5Managed md5 = new MD5Managed() )
                {
                    hashBytes = md5.ComputeHash( Encoding.UTF8.GetBytes( s.Normalize() ) );
                }

                StringBuilder sb = new StringBuilder( hashBytes.Length * 2 );
                foreach ( byte b in hashBytes )
                {
                    sb.AppendFormat( "{0:x2}", b );
                }

                return sb.ToString();
            }


            /// <summary>
            /// With no filter, the shared combined container itself is returned, so changes made
            /// through it affect this set. Otherwise a new container holds the licenses that pass
            /// both filters. assemblyName matches a license whose Namespace is a case-insensitive
            /// prefix of it, so namespace Foo admits both Foo.Bar and FooBar. Licenses with an
            /// empty Namespace are excluded whenever assemblyName is given, and
            /// requiredLicenseTypes lists the accepted types.
            /// </summary>
            public LicenseFeatureContainer GetFilteredLicenseFeatures( string assemblyName, LicenseType[] requiredLicenseTypes )
            {
                // If the filter is empty, return the member which is the concatenation of all licenses.
                if ( assemblyName == null && requiredLicenseTypes == null )
                    return this.combinedFeatures;

                // Otherwise, construct a new dictionary according to the filter.
                LicenseFeatureContainer filteredLicenseFeatures = new LicenseFeatureContainer();

                foreach (License license in this.licenses)
                {
                    if (
                        (assemblyName == null
                         || (!string.IsNullOrEmpty( license.Namespace ) && assemblyName.StartsWith( license.Namespace, StringComparison.OrdinalIgnoreCase )))
                        && (requiredLicenseTypes == null
                            || Array.IndexOf( requiredLicenseTypes, license.LicenseType ) >= 0))
                    {
                        filteredLicenseFeatures.Add( license );
                    }
                }

                return filteredLicenseFeatures;
            }
        }

        /// <summary>
        /// Per-product feature bitmasks, ORed together as licenses are added, kept in two maps: one
        /// for all licenses and one only for licenses that allow inheritance, which is the map
        /// inherited checks consult. It also remembers audited licenses by unique id.
        /// </summary>
        [Serializable]
        internal class LicenseFeatureContainer
        {
            private readonly Dictionary<LicensedProduct, long> licensedFeatures = new Dictionary<LicensedProduct, long>();
            private readonly Dictionary<LicensedProduct, long> licensedFeaturesWithInheritanceAllowed = new Dictionary<LicensedProduct, long>();

            public readonly Dictionary<string,string> AuditedLicenses = new Dictionary<string, string>();
            

            /// <summary>
            /// A product with no entry yields 0, which satisfies only a requirement with no feature
            /// bits.
            /// </summary>
            public long GetProductFeatures( LicensedProduct product, bool inherited )
            {
                long value;
                if (inherited)
                {
                    this.licensedFeaturesWithInheritanceAllowed.TryGetValue( product, out value );
                }
                else
                {
                    this.licensedFeatures.TryGetValue( product, out value );
                }

                return value;
            }

            /// <summary>
            /// -1, with all bits set as stored by GrantAll, satisfies any requirement for that
            /// product. Otherwise every required bit must be present: features 11 (binary 1011)
            /// satisfy a requirement of 8, since 11 &amp; 8 = 8, but not a requirement of 4.
            /// </summary>
            public bool SatisfiesRequirement(LicenseRequirement requirement, bool inherited)
            {
                long licenseFeatures = this.GetProductFeatures( requirement.Product, inherited );

                if ( licenseFeatures == -1L )
                    return true;

                return (licenseFeatures & requirement.Features) == requirement.Features;
            }


            public void Clear()
            {
                this.licensedFeatures.Clear();
                this.licensedFeaturesWithInheritanceAllowed.Clear();
                this.AuditedLicenses.Clear();
            }

            /// <summary>
            /// Features only accumulate: adding 8 and then 3 for one product leaves 11. With
            /// allowInheritance the bits go into both maps, so the inheritance map stays a subset
            /// of the main one.
            /// </summary>
            public void Add(LicensedProduct product, long features, bool allowInheritance = false)
            {
                long value;
                this.licensedFeatures.TryGetValue( product, out value );

                value |= features;

                this.licensedFeatures[product] = value;

                if (allowInheritance)
                {
                    this.licensedFeaturesWithInheritanceAllowed.TryGetValue( product, out value );
                    value |= features;
                    this.licensedFeaturesWithInheritanceAllowed[product] = value;
                }
            }

            /// <summary>
            /// A null AllowInheritance counts as false. Audited licenses are keyed by unique id, so
            /// a later license with the same id replaces the stored string.
            /// </summary>
            public void Add(License license)
            {
                foreach (var feature in license.GetLicensedFeatures())
                {
                    this.Add( feature.Key, feature.Value, license.AllowInheritance ?? false );
                }

                if (license.IsAudited())
                {
                    AuditedLicenses[license.LicenseUniqueId] = license.LicenseString;
                }

            }

            /// <summary>
            /// Merges another container. Its inheritance map is added with allowInheritance set,
            /// which also ORs those bits into the main map, where they are already present.
            /// </summary>
            public void AddAll(LicenseFeatureContainer features)
            {
                foreach (var pair in features.licensedFeatures)
                {
                    this.Add( pair.Key, pair.Value, false );
                }

                foreach (var pair in features.licensedFeaturesWithInheritanceAllowed)
                {
                    this.Add( pair.Key, pair.Value, true );
                }

                foreach (var pair in features.AuditedLicenses)
                {
                    this.AuditedLicenses[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Discards every message; LoadUserLicenses uses it when no sink is supplied or available.
        /// </summary>
        private sealed class NullMessageSink : IMessageSink
        {
            void IMessageSink.Write( Message message )
            {
            }
        }


        /// <summary>
        /// Sends the license's unique id, hashes of the serialized license, the user name and the
        /// machine, and the application version, then interprets the plain-text reply. An empty
        /// reply or "ok" (trimmed, any case) means success. A reply starting with "warning:" or
        /// "error:" returns false with the rest as the message at that severity. Any other reply, a
        /// timeout after 10 seconds, or any exception counts as success with no message. dry adds a
        /// flag to the query.
        /// </summary>
        public static bool NotifyLicenseRegistration(
            License license,
            bool dry,
            out string message, out SeverityType messageSeverity )
        {
            try
            {
                string url = string.Format(
                    "http://licensing.vendor.example/LicenseMetering.ashx?license={0}&licenseHash={1:x}&user={2:x}&machine={3:x}&version={4}",
                    license.LicenseUniqueId,
                    CryptoUtilities.ComputeStringHash64( license.Serialize() ),
                    GetCurrentUserHash(),
                    GetCurrentMachineHash(),
                    ApplicationInfo.Version );

                if ( dry )
                    url = url + "&dry=1";

                CustomWebClient wc = new CustomWebClient(TimeSpan.FromSeconds(10)); 
                string response = wc.DownloadString(url);
                if ( !string.IsNullOrEmpty( response ) && response.Trim().ToLowerInvariant() != "ok" )
                {
                    if ( response.ToLowerInvariant().StartsWith( "warning:" ) )
                    {
                        messageSeverity = SeverityType.Warning;
                        message = response.Substring( "warning:".Length ).Trim();
                        return false;
                    }
                    else if ( response.ToLowerInvariant().StartsWith( "error:" ) )
                    {
                        messageSeverity = SeverityType.Error;
                        message = response.Substring( "error:".Length ).Trim();
                        return false;
                    }
                }
            }
            catch
            {
                // Ignore all errors.
            }

            message = null;
            messageSeverity = SeverityType.None;
            return true;
        }

        /// <summary>
        /// WebClient has no timeout setting of its own, so each request it creates gets the same
        /// limit for connecting and for reading; 10 seconds becomes 10000 ms on both.
        /// </summary>
        private class CustomWebClient : WebClient
        {
            private TimeSpan timeout;

            public CustomWebClient(TimeSpan timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                HttpWebRequest w = (HttpWebRequest) base.GetWebRequest(uri);
                w.Timeout = (int) timeout.TotalMilliseconds;
                w.ReadWriteTimeout = (int) timeout.TotalMilliseconds;
                return w;
            }
        }


        /// <summary>
        /// Asks each process whose name matches the pattern, in any case, to close its main window,
        /// and kills it when that request is not sent, as for a process without a main window. A
        /// failure on one process makes the result false, but the remaining processes are still
        /// handled.
        /// </summary>
        public static bool ClosePostSharpProcesses()
        {
            Process[] processes = Process.GetProcesses();

            bool ok = true;

            foreach (Process process in processes)
            {
                if (Regex.IsMatch(process.ProcessName, "^postsharp-.*-srv$", RegexOptions.IgnoreCase))
                {
                    try
                    {
                        if (!process.CloseMainWindow())
                            process.Kill();
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Classifies the stored start date against today's date. No settings key or no stored date
        /// gives New, and so does a start more than 120 days ago. A start less than 45 days ago, or
        /// any start on a prerelease build, gives Continue. Anything in between gives Forbidden.
        /// For example, a start 10 days ago gives Continue, 60 days ago Forbidden, and 130 days ago
        /// New.
        /// </summary>
        internal static EvaluationPeriodStatus GetEvaluationPeriodStatus()
        {
            using ( RegistryKey registryKey = UserSettings.OpenRegistryKey( false, false ) )
            {
                if ( registryKey == null )
                    return EvaluationPeriodStatus.New;

                DateTime? evaluationStartDateValue = registryKey.GetValueDateTime( evaluationStartDateValueName );

                if (!evaluationStartDateValue.HasValue)
                    return EvaluationPeriodStatus.New;

                if (evaluationStartDateValue < UserSettings.GetCurrentDateTime().Date.Subtract( evaluationWaitingPeriodDuration ))
                    return EvaluationPeriodStatus.New;

                if (evaluationStartDateValue > UserSettings.GetCurrentDateTime().Date.Subtract( evaluationPeriodDuration ) || UserSettings.IsPrerelease)
                    return EvaluationPeriodStatus.Continue;
            }

            return EvaluationPeriodStatus.Forbidden;
        }
        /// <summary>
        /// Returns false only for Forbidden. Unless dry is set, a New period stores today as the
        /// start date, and the evaluation sentinel is registered for the current user, which
        /// notifies live instances. A dry call only reports whether evaluation could start.
        /// </summary>
        public static bool TryOpenEvaluationMode(bool dry = false)
        {
            EvaluationPeriodStatus status = GetEvaluationPeriodStatus();

            if ( status == EvaluationPeriodStatus.Forbidden )
                return false;

            using ( RegistryKey registryKey = UserSettings.OpenRegistryKey( false, true ) )
            {
                if ( !dry )
                {
                    if ( status == EvaluationPeriodStatus.New )
                        registryKey.SetValueDateTime( evaluationStartDateValueName, UserSettings.GetCurrentDateTime().Date );

                    RegisterLicense( evaluationLicenseString, false );
                }
            }

            return true;
        }

        /// <summary>
        /// Removing the sentinel from the current user ends evaluation mode; RegisterLicense does
        /// the same whenever another license is registered.
        /// </summary>
        public static void CloseEvaluationMode()
        {
            UnregisterLicense( evaluationLicenseString, false );
        }

        /// <summary>
        /// A GrantAll reason overrides everything. Otherwise each known configuration is ranked by
        /// the table below, lowest number first. Types missing from the table rank last, and a
        /// server URL without a lease counts as LicenseServerUnknown. OrderBy is stable, so ties go
        /// to the earlier configuration; a list holding types ranked 5 and 3 reports the type
        /// ranked 3.
        /// </summary>
        public ReportedLicenseType GetReportedLicenseType()
        {
            if (this.grantAllReason != ReportedLicenseType.None)
                return this.grantAllReason;

            if ( this.userLicenses.Count == 0 )
                return ReportedLicenseType.None;

            return this.userLicenses
                .Select(
                    c =>
                    {
                        ReportedLicenseType type = c.License == null ? ReportedLicenseType.LicenseServerUnknown : c.License.GetReportedLicenseType();

                        if ( !reportedLicenseTypePriorities.TryGetValue( type, out int priority ) )
                            priority = int.MaxValue;

                        return new KeyValuePair<ReportedLicenseType, int>( type, priority );
                    } )
                .OrderBy( i => i.Value )
                .First().Key;

        }

        /// <summary>
        /// Lower numbers win in GetReportedLicenseType; any type not listed here ranks after all of
        /// them.
        /// </summary>
        private static readonly Dictionary<ReportedLicenseType, int> reportedLicenseTypePriorities = new Dictionary<ReportedLicenseType, int>()
        {
            {ReportedLicenseType.SdkAndProfessional, 1},
            {ReportedLicenseType.MultiProductEvaluation, 2},
            {ReportedLicenseType.Performance, 3},
            {ReportedLicenseType.Reconciliation, 4},
            {ReportedLicenseType.Hosting, 5},
            {ReportedLicenseType.MsTeamsEnterprise, 6},
            {ReportedLicenseType.MsTeamsStudio, 7},
            {ReportedLicenseType.MsTeamsTeam, 8},
            {ReportedLicenseType.DotFuscatorCommunity, 9},
            {ReportedLicenseType.Threading, 10},
            {ReportedLicenseType.VsCoderSecuritySdk, 11},
            {ReportedLicenseType.VsCoderEnterprise, 12},
            {ReportedLicenseType.VsCoderStudio, 13},
            {ReportedLicenseType.ActiveInterruptionBanner, 14},
            {ReportedLicenseType.PassiveInterruptionStatusBar, 15},
            {ReportedLicenseType.PassiveInterruptionLogView, 16},
        };

        /// <summary>
        /// Grants every Business feature by storing the all-ones mask -1, which
        /// SatisfiesRequirement accepts for any requirement of that product. A second call throws,
        /// so this can succeed only once per instance.
        /// </summary>
        internal void GrantAll(ReportedLicenseType reason)
        {
            if (this.grantAllReason != ReportedLicenseType.None)
                throw new AssertionFailedException( $"All features cannot be granted twice. Originally granted for {this.grantAllReason}. Trying to grant for {reason}." );

            this.userLicensedFeatures.Add( LicensedProduct.Business, -1L );

            this.grantAllReason = reason;
        }
    }
}
