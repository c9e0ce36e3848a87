using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.Extensibility.Licensing.Helpers
{
    /// <summary>
    /// Registers and unregisters licence keys (or licence-server addresses) for the current user or for all users
    /// of the machine. Keys are read and checked by the licensing classes (<see cref="License"/>); a key that does
    /// not deserialize or whose signature does not verify is refused. Registered keys are the values of the
    /// <c>LicenseKeys</c> subkey of the settings key (HKCU, or HKLM for all users); a licence-server address is
    /// registered as it is (no server is asked at registration). A change stamps <see cref="UserSettings.LicensesChangedTime"/>,
    /// which a running compiler process watches. Also gives the anonymous user and machine identifiers of licence audit
    /// records.
    /// </summary>
    public static class LicenseRegistrationHelper
    {
        private const string licenseKeysKeyName = "LicenseKeys";

        // The key where the licence manager (051) keeps the evaluation start date (value "Evaluation").
        private const string evaluationKeyName = @"Software\BrineMex\PostSharp 2.0";

        /// <summary>
        /// Registers <paramref name="licenseKey"/>. Returns <c>false</c> if the key is refused; throws
        /// <see cref="SecurityException"/> if the registry can't be written (all users without the rights).
        /// </summary>
        public static bool RegisterLicense( string licenseKey, bool allUsers )
        {
            if ( string.IsNullOrWhiteSpace( licenseKey ) )
            {
                return false;
            }

            string registeredString;
            if ( UserLicenseManager.IsLicenseServerUrl( licenseKey.Trim() ) )
            {
                registeredString = licenseKey.Trim();
            }
            else
            {
                License license = License.Deserialize( licenseKey );
                if ( license == null || !license.VerifySignature() )
                {
                    return false;
                }

                registeredString = License.CleanLicenseString( licenseKey );
            }

            return WithRegistryRights( () =>
            {
                if ( allUsers )
                {
                    // A key registered for all users no longer needs the current user's copy.
                    Unregister( registeredString, false );
                }

                using ( IRegistryKey key = UserSettings.OpenRegistryKey( allUsers, true, licenseKeysKeyName ) )
                {
                    if ( key.GetValueNames().Any( n => string.Equals( key.GetValue( n, null ) as string, registeredString, StringComparison.OrdinalIgnoreCase ) ) )
                    {
                        return true;
                    }

                    int index = 0;
                    while ( key.GetValue( index.ToString(), null ) != null )
                    {
                        index++;
                    }

                    ((UserRegistryKey) key).SetValue( index.ToString(), registeredString );
                }

                UserSettings.LicensesChangedTime = UserSettings.GetCurrentDateTime();
                return true;
            } );
        }

        /// <summary>
        /// Unregisters <paramref name="licenseKey"/>. Returns <c>false</c> if it was not registered. This program holds
        /// no lease of a licence server, so <paramref name="evenIfOtherClientsUseTheSameCredentials"/> has nothing to
        /// release.
        /// </summary>
        public static bool UnregisterLicense( string licenseKey, bool allUsers = false, bool evenIfOtherClientsUseTheSameCredentials = false )
        {
            if ( string.IsNullOrWhiteSpace( licenseKey ) )
            {
                return false;
            }

            string trimmed = licenseKey.Trim();
            string registeredString = UserLicenseManager.IsLicenseServerUrl( trimmed ) ? trimmed : License.CleanLicenseString( trimmed );

            return WithRegistryRights( () => Unregister( registeredString, allUsers ) );
        }

        private static bool Unregister( string registeredString, bool allUsers )
        {
            bool found = false;
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( allUsers, true, licenseKeysKeyName ) )
            {
                foreach ( string name in key.GetValueNames() )
                {
                    if ( string.Equals( key.GetValue( name, null ) as string, registeredString, StringComparison.OrdinalIgnoreCase ) )
                    {
                        key.DeleteValue( name, false );
                        found = true;
                    }
                }
            }

            if ( found )
            {
                UserSettings.LicensesChangedTime = UserSettings.GetCurrentDateTime();
            }

            return found;
        }

        // The evaluation period and the licence-server notices of the 2026 settings programs (121's registration
        // manager) are those of the licence manager (051): its evaluation start date, its metering request.

        public static EvaluationPeriodStatus GetEvaluationPeriodStatus()
        {
            if ( UserLicenseManager.TryOpenEvaluationMode( false, true ) != null )
            {
                return EvaluationPeriodStatus.Open;
            }

            using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( evaluationKeyName ) )
            {
                return key?.GetValue( "Evaluation" ) == null ? EvaluationPeriodStatus.New : EvaluationPeriodStatus.Closed;
            }
        }

        /// <summary>Opens (unless <paramref name="dry"/>) or reads the evaluation period; <c>false</c> when it can't be opened.</summary>
        public static bool TryOpenEvaluationMode( bool dry, out License license )
        {
            license = UserLicenseManager.TryOpenEvaluationMode( true, dry );
            return license != null;
        }

        public static void CloseEvaluationMode() => UserLicenseManager.CloseEvaluationMode();

        /// <summary>Closes the compiler's server processes so that they load the new licences; <c>true</c> when one could not be closed.</summary>
        public static bool ClosePostSharpProcesses() => !UserLicenseManager.ClosePostSharpProcesses();

        public static bool NotifyLicenseRegistration( License license, bool dry, out string message, out SeverityType messageSeverity )
            => UserLicenseManager.NotifyLicenseRegistration( license, dry, out message, out messageSeverity );

        public static long GetCurrentUserHash()
        {
            return ComputeStringHash64( Environment.UserName );
        }

        public static long GetCurrentMachineHash()
        {
            string machineId = null;

            try
            {
                machineId = Registry.GetValue( @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null ) as string;
            }
            catch ( SystemException )
            {
            }

            return ComputeStringHash64( machineId ?? Environment.MachineName );
        }

        private static long ComputeStringHash64( string s )
        {
            using ( SHA256 sha256 = SHA256.Create() )
            {
                return BitConverter.ToInt64( sha256.ComputeHash( Encoding.UTF8.GetBytes( s ) ), 0 );
            }
        }

        private static bool WithRegistryRights( Func<bool> action )
        {
            try
            {
                return action();
            }
            catch ( UnauthorizedAccessException e )
            {
                throw new SecurityException( e.Message, e );
            }
        }
    }
}
