using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// The licences registered for the current user and for the machine (registry values <c>LicenseKey</c> and the
    /// key <c>LicenseKeys</c> under <see cref="UserSettings.UserRegistryKeyName"/>), shared by the hosts of a
    /// process and its application domains.
    /// </summary>
    public class SharedUserLicenseManager : MarshalByRefObject
    {
        private readonly object sync = new object();
        private List<LicenseConfiguration> userLicenses;

        /// <summary>
        /// Gets the registered licences, read from the registry on first use.
        /// </summary>
        public IList<LicenseConfiguration> UserLicenses
        {
            get
            {
                lock ( this.sync )
                {
                    if ( this.userLicenses == null )
                        this.userLicenses = ReadRegisteredLicenses();

                    return new ReadOnlyCollection<LicenseConfiguration>( this.userLicenses );
                }
            }
        }

        /// <summary>
        /// Forgets the licences read so far; the next read goes to the registry again.
        /// </summary>
        public void Reload()
        {
            lock ( this.sync )
            {
                this.userLicenses = null;
            }
        }

        private static List<LicenseConfiguration> ReadRegisteredLicenses()
        {
            List<LicenseConfiguration> licenses = new List<LicenseConfiguration>();
            ReadRegisteredLicenses( false, licenses );
            ReadRegisteredLicenses( true, licenses );
            return licenses;
        }

        private static void ReadRegisteredLicenses( bool allUsers, List<LicenseConfiguration> licenses )
        {
            LicenseSource source = allUsers ? LicenseSource.AllUsersRegistry : LicenseSource.CurrentUserRegistry;
            string sourceDescription = allUsers ? "registry (all users)" : "registry (current user)";

            try
            {
                using ( RegistryKey key = UserSettings.OpenRegistryKey( allUsers ) )
                {
                    if ( key == null )
                        return;

                    Add( key.GetValue( "LicenseKey", null ) as string );

                    using ( RegistryKey licenseKeys = key.OpenSubKey( "LicenseKeys" ) )
                    {
                        if ( licenseKeys == null )
                            return;

                        foreach ( string name in licenseKeys.GetValueNames() )
                            Add( licenseKeys.GetValue( name, null ) as string );
                    }
                }
            }
            catch ( SystemException e )
            {
                CommonTrace.Licensing?.WriteLine( "Cannot read the licences of the {0}: {1}", sourceDescription, e.Message );
            }

            void Add( string licenseString )
            {
                LicenseConfiguration license = LocalUserLicenseManager.ParseLicenseString( licenseString, source, sourceDescription );
                if ( license != null && !licenses.Exists( l => string.Equals( l.LicenseString, license.LicenseString, StringComparison.OrdinalIgnoreCase ) ) )
                    licenses.Add( license );
            }
        }
    }
}
