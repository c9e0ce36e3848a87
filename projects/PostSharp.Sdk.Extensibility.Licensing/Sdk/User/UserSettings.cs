using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Settings of the current user and machine that the licensing classes of the 2.x line read and write (registry
    /// key names, the Happy Monday settings, whether the process runs unattended, the roaming data folder).
    /// </summary>
    internal static class UserSettings
    {
        // The key the 2.x setup program (063) reads the installation folder from.
        public const string LocalMachineRegistryKeyName = "SOFTWARE\\BrineMex\\PostSharp 2.0";

        public const string UserRegistryKeyName = "Software\\BrineMex\\PostSharp 2.0";

        public static string RoamingApplicationDataDirectory =>
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "PostSharp 2.1" );

        /// <summary>
        /// Whether the process runs without a user (as a service, in session 0). Mono reports every process as
        /// non-interactive in session 0, so this is only known on Windows; elsewhere it is <c>false</c>.
        /// </summary>
        public static bool IsUnattended =>
            Environment.OSVersion.Platform == PlatformID.Win32NT &&
            ( !Environment.UserInteractive || Process.GetCurrentProcess().SessionId == 0 );

        /// <summary>
        /// Whether the user turned the Monday upgrade of Community licences off (DWORD <c>HappyMondayDisabled</c> not 0).
        /// </summary>
        public static bool HappyMondayDisabled
        {
            get
            {
                using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( UserRegistryKeyName ) )
                {
                    return key?.GetValue( "HappyMondayDisabled" ) is int value && value != 0;
                }
            }
        }

        public static DateTime LastHappyMondayMessageTime
        {
            get
            {
                using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( UserRegistryKeyName ) )
                {
                    return key?.GetValueDateTime( "LastHappyMondayMessageTime" ) ?? DateTime.MinValue;
                }
            }
            set
            {
                using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( UserRegistryKeyName ) )
                {
                    key.SetValueDateTime( "LastHappyMondayMessageTime", value );
                }
            }
        }
    }
}
