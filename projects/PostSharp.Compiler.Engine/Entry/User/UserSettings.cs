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
    /// Settings of the current user and machine that the engine, its hosts and the settings programs read and write:
    /// values under the product's registry key (<see cref="UserRegistryKeyName"/> in HKCU,
    /// <see cref="LocalMachineRegistryKeyName"/> in HKLM), the folders of the upload queue, and the settings programs.
    /// A value that cannot be read gives its default, and one that cannot be written is dropped (with a trace);
    /// <see cref="OpenRegistryKey"/> itself lets access errors through, so that its callers can ask for elevation.
    /// </summary>
    public static class UserSettings
    {
        public const string UserRegistryKeyName = @"Software\BrineMex\PostSharp 3";

        public const string LocalMachineRegistryKeyName = @"SOFTWARE\BrineMex\PostSharp 3";

        private const string cliProgramFileName = "PostSharp.Settings.exe";
        private const string uiProgramFileName = "PostSharp.Settings.UI.exe";

        // The HQ program of the 3.x line, which its own processes start again ("user program").
        private const string userProgramFileName = "PostSharp.HQ.v3.0.exe";

        private static string[] programPaths = new string[0];

        public static bool IsWindows => RuntimeInformation.IsOSPlatform( OSPlatform.Windows );

        /// <summary>
        /// Opens the settings key of the user (or, with <paramref name="allUsers"/>, of the machine), or its
        /// <paramref name="subKey"/>. Opened for writing, the key is created if missing; opened for reading, a missing
        /// key gives <c>null</c>.
        /// </summary>
        public static IRegistryKey OpenRegistryKey( bool allUsers = false, bool writable = false, string subKey = null )
        {
            return UserRegistryKey.Create( OpenKey( allUsers, writable, subKey ) );
        }

        private static RegistryKey OpenKey( bool allUsers, bool writable, string subKey )
        {
            RegistryKey hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            string name = allUsers ? LocalMachineRegistryKeyName : UserRegistryKeyName;
            if ( subKey != null )
            {
                name += @"\" + subKey;
            }

            return writable ? hive.CreateSubKey( name ) : hive.OpenSubKey( name );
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

        /// <summary>
        /// Reads a date written by <see cref="RegistryKeyExtensions.SetValueDateTime"/>; <c>false</c> if the key or value
        /// is missing or holds no date.
        /// </summary>
        public static bool TryGetDateTimeFromRegistry( IRegistryKey key, string name, out DateTime value )
        {
            return key.TryGetValueDateTime( name, out value );
        }

        private static object GetValue( string name, object defaultValue )
        {
            try
            {
                using ( RegistryKey key = OpenKey( false, false, null ) )
                {
                    return key?.GetValue( name, defaultValue ) ?? defaultValue;
                }
            }
            catch ( SystemException )
            {
                return defaultValue;
            }
        }

        private static void SetValue( string name, object value )
        {
            try
            {
                using ( RegistryKey key = OpenKey( false, true, null ) )
                {
                    key.SetValue( name, value );
                }
            }
            catch ( SystemException e )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot write the registry value {0}: {1}", name, e.Message );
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

        private static ReportingAction GetReportingAction( string name )
        {
            return GetValue( name, null ) is int value && Enum.IsDefined( typeof(ReportingAction), value ) ? (ReportingAction) value : ReportingAction.Ask;
        }

        /// <summary>
        /// Gets the current time (from the date service of the platform layer when one is registered, so that tests
        /// can move it).
        /// </summary>
        public static DateTime GetCurrentDateTime()
        {
            return SystemServiceLocator.GetService<IDateTimeProvider>( false )?.GetCurrentDateTime() ?? DateTime.Now;
        }

        /// <summary>Whether error reports are sent (value <c>ErrorReportingAction</c>).</summary>
        public static ReportingAction ErrorReportingAction
        {
            get => GetReportingAction( nameof(ErrorReportingAction) );
            set => SetValue( nameof(ErrorReportingAction), (int) value );
        }

        /// <summary>Whether usage data (the customer experience improvement program) is sent (value <c>UsageReportingAction</c>).</summary>
        public static ReportingAction UsageReportingAction
        {
            get => GetReportingAction( nameof(UsageReportingAction) );
            set => SetValue( nameof(UsageReportingAction), (int) value );
        }

        /// <summary>The e-mail address sent with reports; empty if the user gave none.</summary>
        public static string Email
        {
            get => GetValue( nameof(Email), null ) as string ?? "";
            set => SetValue( nameof(Email), value ?? "" );
        }

        public static bool LicenseMessagesDisabled => GetBoolean( "LicenseMessagesDisabled", false );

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
        /// Forgets the identifier of this device; the next read of <see cref="DeviceId"/> creates a new one.
        /// </summary>
        public static void ResetDeviceId()
        {
            try
            {
                using ( RegistryKey key = OpenKey( false, true, null ) )
                {
                    key?.DeleteValue( "DeviceId", false );
                }
            }
            catch ( SystemException e )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot delete the registry value DeviceId: {0}", e.Message );
            }
        }

        /// <summary>
        /// Reads the settings again (another process may have changed them). Every property reads the registry, so
        /// nothing is kept to read again.
        /// </summary>
        public static void Refresh()
        {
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

        /// <summary>
        /// Whether the welcome page of the Visual Studio extension was shown (value <c>VsxWelcomePageDisplayed</c>);
        /// the setup sets it so that an update doesn't show it again.
        /// </summary>
        public static bool VsxWelcomePageDisplayed
        {
            get => GetBoolean( nameof(VsxWelcomePageDisplayed), false );
            set => SetValue( nameof(VsxWelcomePageDisplayed), value ? 1 : 0 );
        }

        public static DateTime LastPrepareToolTime
        {
            get => GetDateTime( "LastPrepareToolTime" );
            set => SetDateTime( "LastPrepareToolTime", value );
        }

        /// <summary>
        /// Whether the settings programs offer to install the compiled (native) images of the compiler (value
        /// <c>AskInstallCompiledImages</c>); the "never ask" answer clears it.
        /// </summary>
        public static bool AskInstallCompiledImages
        {
            get => GetBoolean( nameof(AskInstallCompiledImages), true );
            set => SetValue( nameof(AskInstallCompiledImages), value ? 1 : 0 );
        }

        /// <summary>When the user last answered "ask later" to the installation of the compiled images.</summary>
        public static DateTime LastInstallCompiledImagesQuestionTime
        {
            get => GetDateTime( nameof(LastInstallCompiledImagesQuestionTime) );
            set => SetDateTime( nameof(LastInstallCompiledImagesQuestionTime), value );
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
        /// Gets or sets the time the registered licences last changed (set by the licence registration, watched by the
        /// licence manager of a long-lived compiler process).
        /// </summary>
        public static DateTime LicensesChangedTime
        {
            get => GetDateTime( "LicensesChangedTime" );
            set => SetDateTime( "LicensesChangedTime", value );
        }

        /// <summary>The per-user data directory of the product.</summary>
        public static string LocalApplicationDataDirectory =>
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PostSharp" );

        /// <summary>
        /// Gets the folder where usage, error and licence-audit records wait until the upload manager sends them.
        /// </summary>
        public static string UploadQueueDirectory => Path.Combine( LocalApplicationDataDirectory, "UploadQueue" );

        /// <summary>
        /// Where the upload manager sends report packages (value <c>UploadUrl</c>); <c>null</c> if not set, in which
        /// case packages wait in the queue.
        /// </summary>
        public static string UploadUrl => GetValue( nameof(UploadUrl), null ) as string;

        /// <summary>
        /// Tells in which directories the settings programs (<c>PostSharp.Settings.exe</c>,
        /// <c>PostSharp.Settings.UI.exe</c>) are; the first that holds a program is used, then the directory of the
        /// engine.
        /// </summary>
        public static void SetPostSharpProgramPaths( params string[] directories )
        {
            programPaths = directories?.Where( d => d != null ).ToArray() ?? new string[0];
        }

        /// <summary>The path of the settings window program, or <c>null</c> if no program directory holds it.</summary>
        public static string UiProgramPath => FindProgram( uiProgramFileName );

        /// <summary>The path of the settings command-line program, or <c>null</c> if no program directory holds it.</summary>
        public static string CliProgramPath => FindProgram( cliProgramFileName );

        private static string FindProgram( string fileName )
        {
            return programPaths.Concat( new[] { ApplicationInfo.BaseDirectory } )
                               .Where( d => !string.IsNullOrEmpty( d ) )
                               .Select( d => Path.Combine( d, fileName ) )
                               .FirstOrDefault( File.Exists );
        }

        /// <summary>
        /// Starts the settings window program with <paramref name="arguments"/>; with
        /// <paramref name="blockingChildProcess"/>, waits for it to end. Returns the process, or <c>null</c> if the
        /// program can't be found or started.
        /// </summary>
        public static Process StartUiProgram( string arguments, bool blockingChildProcess )
        {
            return StartProgram( UiProgramPath, arguments, false, blockingChildProcess, false );
        }

        /// <summary>
        /// Starts the settings command-line program, elevated if asked; <c>null</c> when it cannot be started.
        /// </summary>
        public static Process StartCliProgram( string arguments, bool elevated, bool wait, bool hidden )
        {
            return StartProgram( CliProgramPath, arguments, elevated, wait, hidden );
        }

        /// <summary>
        /// Starts the HQ program of the 3.x line (<c>PostSharp.HQ.v3.0.exe</c>, found as the settings programs are) with
        /// <paramref name="arguments"/>; with <paramref name="wait"/>, waits for it to end. Returns the process, or
        /// <c>null</c> if the program can't be found or started.
        /// </summary>
        public static Process StartUserProgram( string arguments, bool wait )
        {
            return StartProgram( FindProgram( userProgramFileName ), arguments, false, wait, false );
        }

        // The settings programs are Windows programs: they are started only there.
        private static Process StartProgram( string path, string arguments, bool elevated, bool wait, bool hidden )
        {
            if ( path == null || !IsWindows )
            {
                CommonTrace.UserSettings?.WriteLine( "Cannot start the settings program {0} {1}: it is not available.", path, arguments );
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
                {
                    process?.WaitForExit();
                }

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
