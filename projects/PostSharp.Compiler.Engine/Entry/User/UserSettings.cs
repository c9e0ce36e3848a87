using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Settings of the current user that the engine and its hosts read and keep between builds: licence keys, the
    /// reporting choices, when the user was last prompted, where the settings programs are. They are kept in the
    /// registry of the current user (and, for licences, of the machine) under <see cref="UserRegistryKeyName"/>;
    /// Mono keeps an emulated registry in files (<c>MONO_REGISTRY_PATH</c>).
    /// </summary>
    public static class UserSettings
    {
        public const string UserRegistryKeyName = @"Software\BrineMex\PostSharp 3";

        public const string LocalMachineRegistryKeyName = @"SOFTWARE\BrineMex\PostSharp 3";

        private const string uiProgramFileName = "PostSharp.Settings.UI.exe";
        private const string cliProgramFileName = "PostSharp.Settings.exe";

        private static string[] programPaths = new string[0];

        public static bool IsWindows => RuntimeInformation.IsOSPlatform( OSPlatform.Windows );

        /// <summary>
        /// Opens the settings key of the user (or, with <paramref name="allUsers"/>, of the machine). Opened for
        /// writing, the key is created if missing; opened for reading, a missing key gives <c>null</c>.
        /// </summary>
        /// <remarks>
        /// On a platform without a registry (.NET on Linux or macOS), gives <c>null</c>: the settings keep their defaults
        /// and changes are not kept.
        /// </remarks>
        public static RegistryKey OpenRegistryKey( bool allUsers = false, bool writable = false )
        {
            RegistryKey hive;
            try
            {
                hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            }
            catch ( PlatformNotSupportedException )
            {
                return null;
            }

            if ( hive == null )
                return null;

            string name = allUsers ? LocalMachineRegistryKeyName : UserRegistryKeyName;

            return writable ? hive.CreateSubKey( name ) : hive.OpenSubKey( name );
        }

        /// <summary>
        /// Reads a value of any registry key (of the machine with <paramref name="allUsers"/>), or
        /// <paramref name="defaultValue"/>.
        /// </summary>
        public static object GetRegistryValue( bool allUsers, string keyName, string valueName, object defaultValue )
        {
            try
            {
                using ( RegistryKey key = ( allUsers ? Registry.LocalMachine : Registry.CurrentUser )?.OpenSubKey( keyName ) )
                {
                    return key?.GetValue( valueName, defaultValue ) ?? defaultValue;
                }
            }
            catch ( PlatformNotSupportedException )
            {
                return defaultValue;
            }
        }

        private static object GetValue( string name )
        {
            try
            {
                using ( RegistryKey key = OpenRegistryKey() )
                {
                    return key?.GetValue( name );
                }
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException )
            {
                return null;
            }
        }

        private static void SetValue( string name, object value, RegistryValueKind kind )
        {
            using ( RegistryKey key = OpenRegistryKey( false, true ) )
            {
                key?.SetValue( name, value, kind );
            }
        }

        private static bool GetBool( string name, bool defaultValue ) => GetValue( name ) is int value ? value != 0 : defaultValue;

        private static DateTime GetDateTime( string name ) =>
            GetValue( name ) is long ticks && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks ? new DateTime( ticks ) : DateTime.MinValue;

        private static void SetDateTime( string name, DateTime value ) => SetValue( name, value.Ticks, RegistryValueKind.QWord );

        /// <summary>
        /// Gets the current date and time, from the registered <see cref="IDateTimeProvider"/> when there is one.
        /// </summary>
        public static DateTime GetCurrentDateTime()
        {
            IDateTimeProvider provider = SystemServiceLocator.GetService<IDateTimeProvider>( false );
            return provider?.GetCurrentDateTime() ?? DateTime.Now;
        }

        public static bool IsPrerelease => ApplicationInfo.IsPrerelease;

        /// <summary>
        /// Whether licence messages are not shown (value <c>LicenseMessagesDisabled</c>).
        /// </summary>
        public static bool LicenseMessagesDisabled => GetBool( nameof(LicenseMessagesDisabled), false );

        /// <summary>
        /// Whether no program may show a window or prompt: set for the process by <c>__POSTSHARP_DISABLE_UI</c>, for
        /// the user by the value <c>DisableAnyUserInterface</c>.
        /// </summary>
        public static bool DisableAnyUserInterface =>
            ( bool.TryParse( Environment.GetEnvironmentVariable( "__POSTSHARP_DISABLE_UI" ), out bool disabled ) && disabled ) ||
            GetBool( nameof(DisableAnyUserInterface), false );

        /// <summary>Whether usage data are sent (value <c>UsageReportingAction</c>).</summary>
        public static ReportingAction UsageReportingAction => GetReportingAction( nameof(UsageReportingAction) );

        /// <summary>Whether error reports are sent (value <c>ErrorReportingAction</c>).</summary>
        public static ReportingAction ErrorReportingAction => GetReportingAction( nameof(ErrorReportingAction) );

        private static ReportingAction GetReportingAction( string name ) =>
            GetValue( name ) is int value && Enum.IsDefined( typeof(ReportingAction), value ) ? (ReportingAction) value : ReportingAction.Ask;

        /// <summary>
        /// Counts a build of today (values <c>BuildCountDate</c>, <c>BuildCount</c>) and returns today's count.
        /// </summary>
        public static int IncrementBuildCountToday()
        {
            DateTime today = GetCurrentDateTime().Date;
            int count = GetDateTime( "BuildCountDate" ) == today && GetValue( "BuildCount" ) is int previous ? previous + 1 : 1;
            SetDateTime( "BuildCountDate", today );
            SetValue( "BuildCount", count, RegistryValueKind.DWord );
            return count;
        }

        /// <summary>
        /// Anonymous identifier of this user on this device, created on first use (value <c>DeviceId</c>).
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if ( GetValue( nameof(DeviceId) ) is string id && id.Length > 0 )
                    return id;

                id = Guid.NewGuid().ToString();
                SetValue( nameof(DeviceId), id, RegistryValueKind.String );
                return id;
            }
        }

        /// <summary>
        /// Of the licences that a build used, gives those not yet reported today, and records them as reported
        /// (key <c>LicenseAudit</c>, one value per licence).
        /// </summary>
        public static IList<string> GetLicensesToReport( IEnumerable<string> licenses )
        {
            List<string> toReport = new List<string>();
            DateTime today = GetCurrentDateTime().Date;

            using ( RegistryKey settingsKey = OpenRegistryKey( false, true ) )
            using ( RegistryKey key = settingsKey?.CreateSubKey( "LicenseAudit" ) )
            {
                foreach ( string license in licenses.Distinct() )
                {
                    string name = license.GetStringHash();
                    if ( key?.GetValue( name ) is long ticks && new DateTime( ticks ).Date == today )
                        continue;

                    key?.SetValue( name, today.Ticks, RegistryValueKind.QWord );
                    toReport.Add( license );
                }
            }

            return toReport;
        }

        /// <summary>The latest version of the Visual Studio extension that started (value <c>LatestStartedVsxVersion</c>).</summary>
        public static Version LatestStartedVsxVersion =>
            GetValue( nameof(LatestStartedVsxVersion) ) is string text && Version.TryParse( text, out Version version ) ? version : null;

        /// <summary>Whether the user may be asked to install the Visual Studio extension (value <c>InstallVsxAskQuestion</c>).</summary>
        public static bool InstallVsxAskQuestion => GetBool( nameof(InstallVsxAskQuestion), true );

        public static DateTime InstallVsxLastQuestion
        {
            get => GetDateTime( nameof(InstallVsxLastQuestion) );
            set => SetDateTime( nameof(InstallVsxLastQuestion), value );
        }

        /// <summary>When an installed Visual Studio extension was last seen (value <c>VsxDetectedTime</c>).</summary>
        public static DateTime VsxDetectedTime => GetDateTime( nameof(VsxDetectedTime) );

        public static DateTime LastPrepareToolTime
        {
            get => GetDateTime( nameof(LastPrepareToolTime) );
            set => SetDateTime( nameof(LastPrepareToolTime), value );
        }

        public static DateTime LastLicenseExpirationMessageTime
        {
            get => GetDateTime( nameof(LastLicenseExpirationMessageTime) );
            set => SetDateTime( nameof(LastLicenseExpirationMessageTime), value );
        }

        public static DateTime LastUploadTime
        {
            get => GetDateTime( nameof(LastUploadTime) );
            set => SetDateTime( nameof(LastUploadTime), value );
        }

        /// <summary>The per-user data directory of the product.</summary>
        public static string LocalApplicationDataDirectory =>
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PostSharp" );

        /// <summary>The directory where usage and licence-audit reports wait to be sent by the settings program.</summary>
        public static string UploadQueueDirectory => Path.Combine( LocalApplicationDataDirectory, "UploadQueue" );

        /// <summary>
        /// Tells in which directories the settings programs are; the first that holds a program is used.
        /// </summary>
        public static void SetPostSharpProgramPaths( params string[] directories )
        {
            programPaths = directories?.Where( d => d != null ).ToArray() ?? new string[0];
        }

        private static string FindProgram( string fileName ) =>
            programPaths.Select( d => Path.Combine( d, fileName ) ).FirstOrDefault( File.Exists );

        /// <summary>
        /// Starts the settings window program; with <paramref name="blockingChildProcess"/>, waits for it to end.
        /// Returns <c>null</c> if the program can't be found or started.
        /// </summary>
        public static Process StartUiProgram( string arguments, bool blockingChildProcess ) =>
            StartProgram( FindProgram( uiProgramFileName ), arguments, blockingChildProcess );

        /// <summary>
        /// Starts the settings command-line program (without a window unless <paramref name="showWindow"/>).
        /// </summary>
        public static Process StartCliProgram( string arguments, bool blockingChildProcess, bool showWindow, bool lowPriority )
        {
            Process process = StartProgram( FindProgram( cliProgramFileName ), arguments, false, !showWindow );
            if ( process != null )
            {
                if ( lowPriority )
                {
                    try
                    {
                        process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                    catch ( InvalidOperationException )
                    {
                        // The process has already ended.
                    }
                }

                if ( blockingChildProcess )
                    process.WaitForExit();
            }

            return process;
        }

        private static Process StartProgram( string path, string arguments, bool wait, bool noWindow = false )
        {
            if ( path == null )
                return null;

            try
            {
                Process process = Process.Start( new ProcessStartInfo( path, arguments ) { UseShellExecute = false, CreateNoWindow = noWindow } );
                if ( wait )
                    process?.WaitForExit();

                return process;
            }
            catch ( Exception e ) when ( e is System.ComponentModel.Win32Exception || e is IOException )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot start {0}: {1}", path, e.Message );
                return null;
            }
        }
    }
}
