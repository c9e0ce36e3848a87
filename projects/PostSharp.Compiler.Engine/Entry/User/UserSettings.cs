using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PostSharp.Platform;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Whether usage data may be collected and sent.
    /// </summary>
    public enum ReportingAction
    {
        Undefined,
        On
    }

    /// <summary>
    /// Settings of the current user and machine that the engine and its hosts read and write: values under the
    /// product's registry key (per user, or for all users), the folders of the usage-report queue, and the programs
    /// of the settings tool. Where the registry cannot be reached (no registry on the platform), every value reads as
    /// its default and writes are dropped.
    /// </summary>
    public static class UserSettings
    {
        public const string RegistryKeyName = @"Software\BrineMex\PostSharp";

        private const string uiProgramName = "PostSharp.Settings.UI.exe";
        private const string cliProgramName = "PostSharp.Settings.exe";

        private static string[] programPaths = new string[0];

        public static bool IsWindows => RuntimeInformation.IsOSPlatform( OSPlatform.Windows );

        /// <summary>
        /// Opens the product's registry key of the current user or of all users (created when <paramref name="writable"/>),
        /// or one of its sub-keys; <c>null</c> when it does not exist or the registry cannot be reached.
        /// </summary>
        public static RegistryKey OpenRegistryKey( bool allUsers, bool writable, string subKey = null )
        {
            string name = subKey == null ? RegistryKeyName : RegistryKeyName + "\\" + subKey;

            try
            {
                RegistryKey root = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
                return writable ? root.CreateSubKey( name ) : root.OpenSubKey( name, false );
            }
            catch ( Exception e ) when ( e is SystemException || e is UnauthorizedAccessException )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot open the registry key {0}: {1}", name, e.Message );
                return null;
            }
        }

        /// <summary>
        /// Reads a value of any registry key of the current user or of the machine.
        /// </summary>
        public static object GetRegistryValue( bool allUsers, string keyName, string valueName, object defaultValue )
        {
            try
            {
                using ( RegistryKey key = ( allUsers ? Registry.LocalMachine : Registry.CurrentUser ).OpenSubKey( keyName, false ) )
                {
                    return key?.GetValue( valueName, defaultValue ) ?? defaultValue;
                }
            }
            catch ( SystemException )
            {
                return defaultValue;
            }
        }

        private static object GetValue( string name, object defaultValue )
        {
            using ( RegistryKey key = OpenRegistryKey( false, false ) )
            {
                try
                {
                    return key?.GetValue( name, defaultValue ) ?? defaultValue;
                }
                catch ( SystemException )
                {
                    return defaultValue;
                }
            }
        }

        private static void SetValue( string name, object value )
        {
            using ( RegistryKey key = OpenRegistryKey( false, true ) )
            {
                try
                {
                    key?.SetValue( name, value );
                }
                catch ( SystemException e )
                {
                    CommonTrace.UserSettings?.WriteLine( "Cannot write the registry value {0}: {1}", name, e.Message );
                }
            }
        }

        private static bool GetBoolean( string name, bool defaultValue ) => GetValue( name, defaultValue ? 1 : 0 ) is int i ? i != 0 : defaultValue;

        private static DateTime GetDateTime( string name )
        {
            return GetValue( name, null ) is string s &&
                   DateTime.TryParse( s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value )
                ? value
                : DateTime.MinValue;
        }

        private static void SetDateTime( string name, DateTime value ) => SetValue( name, value.ToString( "o", CultureInfo.InvariantCulture ) );

        /// <summary>
        /// Gets the current time (from the date service of the platform layer when one is registered, so that tests
        /// can move it).
        /// </summary>
        public static DateTime GetCurrentDateTime()
        {
            return SystemServiceLocator.GetService<IDateTimeProvider>( false )?.GetCurrentDateTime() ?? DateTime.Now;
        }

        public static bool LicenseMessagesDisabled => GetBoolean( "LicenseMessagesDisabled", false );

        public static ReportingAction UsageReportingAction
        {
            get => GetValue( "UsageReportingAction", 0 ) is int i && Enum.IsDefined( typeof(ReportingAction), i ) ? (ReportingAction) i : ReportingAction.Undefined;
            set => SetValue( "UsageReportingAction", (int) value );
        }

        /// <summary>
        /// Gets the identifier of this device, created on first use.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if ( GetValue( "DeviceId", null ) is string id )
                    return id;

                id = Guid.NewGuid().ToString();
                SetValue( "DeviceId", id );
                return id;
            }
        }

        /// <summary>
        /// Counts the builds of the current day and returns the new count.
        /// </summary>
        public static int IncrementBuildCountToday()
        {
            DateTime today = GetCurrentDateTime().Date;
            int count = GetDateTime( "BuildCountDate" ) == today && GetValue( "BuildCount", 0 ) is int c ? c : 0;
            count++;
            SetDateTime( "BuildCountDate", today );
            SetValue( "BuildCount", count );
            return count;
        }

        /// <summary>
        /// Gets the licences of <paramref name="licenses"/> that have not been reported today, and marks them reported.
        /// </summary>
        public static IList<string> GetLicensesToReport( IEnumerable<string> licenses )
        {
            List<string> result = new List<string>();
            DateTime today = GetCurrentDateTime().Date;

            foreach ( string license in licenses )
            {
                string name = "LicenseAudit-" + license;
                if ( GetDateTime( name ) != today )
                {
                    result.Add( license );
                    SetDateTime( name, today );
                }
            }

            return result;
        }

        public static Version LatestStartedVsxVersion
            => GetValue( "LatestStartedVsxVersion", null ) is string s && Version.TryParse( s, out Version v ) ? v : null;

        public static bool DisableAnyUserInterface => ProcessUtilities.IsCurrentProcessUnattended || GetBoolean( "DisableAnyUserInterface", false );

        public static bool InstallVsxAskQuestion => GetBoolean( "InstallVsxAskQuestion", true );

        public static DateTime InstallVsxLastQuestion
        {
            get => GetDateTime( "InstallVsxLastQuestion" );
            set => SetDateTime( "InstallVsxLastQuestion", value );
        }

        public static DateTime VsxDetectedTime => GetDateTime( "VsxDetectedTime" );

        public static DateTime LastPrepareToolTime
        {
            get => GetDateTime( "LastPrepareToolTime" );
            set => SetDateTime( "LastPrepareToolTime", value );
        }

        public static DateTime LastLicenseExpirationMessageTime
        {
            get => GetDateTime( "LastLicenseExpirationMessageTime" );
            set => SetDateTime( "LastLicenseExpirationMessageTime", value );
        }

        public static DateTime LastUploadTime
        {
            get => GetDateTime( "LastUploadTime" );
            set => SetDateTime( "LastUploadTime", value );
        }

        /// <summary>
        /// Gets the time the registered licences last changed (written by the settings tool).
        /// </summary>
        public static DateTime LicensesChangedTime => GetDateTime( "LicensesChangedTime" );

        /// <summary>
        /// Gets the folder where usage and licence-audit records wait for upload.
        /// </summary>
        public static string UploadQueueDirectory
            => Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PostSharp", "UploadQueue" );

        /// <summary>
        /// Sets the folders where the programs of the settings tool are looked for first.
        /// </summary>
        public static void SetPostSharpProgramPaths( string[] paths )
        {
            programPaths = paths ?? new string[0];
        }

        /// <summary>
        /// Starts the user-interface program of the settings tool; <c>null</c> when it cannot be started.
        /// </summary>
        public static Process StartUiProgram( string arguments, bool elevated )
        {
            return StartProgram( uiProgramName, arguments, elevated, false, false );
        }

        /// <summary>
        /// Starts the command-line program of the settings tool; <c>null</c> when it cannot be started.
        /// </summary>
        public static Process StartCliProgram( string arguments, bool elevated, bool wait, bool hidden )
        {
            return StartProgram( cliProgramName, arguments, elevated, wait, hidden );
        }

        private static Process StartProgram( string programName, string arguments, bool elevated, bool wait, bool hidden )
        {
            string path = programPaths.Concat( new[] { ApplicationInfo.BaseDirectory } )
                                      .Where( d => !string.IsNullOrEmpty( d ) )
                                      .Select( d => Path.Combine( d, programName ) )
                                      .FirstOrDefault( File.Exists );

            if ( path == null || !IsWindows )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot start {0} {1}: the program is not available.", programName, arguments );
                return null;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo( path, arguments )
            {
                UseShellExecute = elevated,
                Verb = elevated ? "runas" : null,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };

            try
            {
                Process process = Process.Start( startInfo );
                if ( wait )
                    process?.WaitForExit();

                return process;
            }
            catch ( SystemException e )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot start {0}: {1}", path, e.Message );
                return null;
            }
        }
    }
}
