using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A registered licence key or licence-server address, with the licence it gives: the key's licence, or the licence
    /// of the server's lease once one is had.
    /// </summary>
    public sealed class LicenseConfiguration
    {
        public LicenseConfiguration( string licenseString, bool isLicenseServerUrl, LicenseSource source )
        {
            this.LicenseString = licenseString;
            this.IsLicenseServerUrl = isLicenseServerUrl;
            this.Source = source;
            this.License = isLicenseServerUrl ? null : License.Deserialize( licenseString );
        }

        public string LicenseString { get; }

        public bool IsLicenseServerUrl { get; }

        public LicenseSource Source { get; }

        public License License { get; internal set; }

        public LicenseLease LicenseLease { get; internal set; }
    }

    /// <summary>
    /// The licences registered for the user (and for all users), as the settings programs list them (121's licence
    /// manager). It reads them through the compiler's licence manager (<see cref="LocalUserLicenseManager"/>), from
    /// the keys the settings command line registers, and, when it monitors, raises <see cref="Changed"/> when the
    /// registered licences change (the time stamp that registration writes). The compiler's own
    /// <see cref="SharedUserLicenseManager"/> has the older shape, so this one has its own name.
    /// </summary>
    public sealed class SettingsLicenseManager : IDisposable
    {
        private const string leasesKeyName = @"Software\BrineMex\PostSharp 3\LicenseLeases";
        private readonly Timer timer;
        private DateTime lastTimestamp;
        private List<LicenseConfiguration> userLicenses = new List<LicenseConfiguration>();

        public SettingsLicenseManager( bool monitor )
        {
            if ( monitor )
            {
                this.lastTimestamp = UserSettings.LicensesChangedTime;
                this.timer = new Timer( this.OnTimer, null, TimeSpan.FromSeconds( 5 ), TimeSpan.FromSeconds( 5 ) );
            }
        }

        public event EventHandler<EventArgs> Changed;

        public IEnumerable<LicenseConfiguration> UserLicenses => this.userLicenses;

        /// <summary>Reads the registered licences again.</summary>
        public void LoadUserLicenses()
        {
            LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
            LocalUserLicenseManager.Instance.LoadUserLicenses( null, LicenseSource.CurrentUserRegistry, null, null );
            this.userLicenses = LocalUserLicenseManager.Instance.CurrentSharedManager.UserLicenses
                                                       .Select( l => new LicenseConfiguration( l.LicenseString, l.IsLicenseServer, l.Source ) )
                                                       .ToList();
        }

        public ReportedLicense GetReportedLicense()
        {
            this.LoadUserLicenses();
            return LocalUserLicenseManager.Instance.GetReportedLicense();
        }

        /// <summary>
        /// Gets a lease of the licence server of <paramref name="configuration"/>: the one kept from an earlier request
        /// when <paramref name="cached"/>, else (when the kept one is missing or due for renewal) a new one from the
        /// server. A lease whose licence does not verify is not taken. Errors go to <paramref name="messageSink"/>.
        /// </summary>
        public void TryGetLease( IMessageSink messageSink, LicenseConfiguration configuration, bool cached )
        {
            if ( !configuration.IsLicenseServerUrl )
            {
                return;
            }

            LicenseLease lease = null;
            string error = null;

            try
            {
                using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( leasesKeyName + "\\" + GetUrlHash( configuration.LicenseString ) ) )
                {
                    if ( cached )
                    {
                        lease = LicenseLease.Deserialize( key.GetValue( null ) as string );
                        if ( lease != null && lease.EndTime < DateTime.Now )
                        {
                            lease = null;
                        }
                    }
                    else
                    {
                        lease = UserLicenseManager.GetLease( configuration.LicenseString, key, DateTime.Now );
                    }
                }
            }
            catch ( Exception e )
            {
                error = e.Message;
            }

            License license = lease == null ? null : License.Deserialize( lease.LicenseString );
            if ( license == null || !license.VerifySignature() )
            {
                if ( !cached )
                {
                    messageSink?.Write( new Message( SeverityType.Error, "PS0148",
                                                     error ?? "Cannot get a valid lease from the license server " + configuration.LicenseString + ".",
                                                     null, "PostSharp.Licensing", null, 0, 0, 0, 0, null ) );
                }

                return;
            }

            configuration.LicenseLease = lease;
            configuration.License = license;
        }

        private static string GetUrlHash( string url )
        {
            using ( SHA256 sha = SHA256.Create() )
            {
                return string.Concat( sha.ComputeHash( Encoding.UTF8.GetBytes( url.ToLowerInvariant() ) ).Take( 8 ).Select( b => b.ToString( "x2" ) ) );
            }
        }

        private void OnTimer( object state )
        {
            DateTime timestamp = UserSettings.LicensesChangedTime;
            if ( timestamp == this.lastTimestamp )
            {
                return;
            }

            this.lastTimestamp = timestamp;
            this.LoadUserLicenses();
            this.Changed?.Invoke( this, EventArgs.Empty );
        }

        public void Dispose()
        {
            this.timer?.Dispose();
        }
    }
}
