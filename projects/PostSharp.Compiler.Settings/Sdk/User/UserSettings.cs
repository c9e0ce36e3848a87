using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PostSharp.Platform;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// The settings of the current user (and, for <c>allUsers</c>, of the machine) that the settings programs read
    /// and change: reporting choices, e-mail address, where the settings programs are. They are kept in the
    /// registry under <see cref="UserRegistryKeyName"/> (HKCU) and <see cref="LocalMachineRegistryKeyName"/> (HKLM).
    /// </summary>
    public static class UserSettings
    {
        public const string UserRegistryKeyName = @"Software\BrineMex\PostSharp 3";

        public const string LocalMachineRegistryKeyName = @"SOFTWARE\BrineMex\PostSharp 3";

        private const string cliProgramFileName = "PostSharp.Settings.exe";
        private const string uiProgramFileName = "PostSharp.Settings.UI.exe";

        private static string[] programPaths = new string[0];

        /// <summary>
        /// Tells in which directories the settings programs (<c>PostSharp.Settings.exe</c>,
        /// <c>PostSharp.Settings.UI.exe</c>) are; the first that holds a program is used.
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
            return programPaths.Select( d => Path.Combine( d, fileName ) ).FirstOrDefault( File.Exists );
        }

        /// <summary>
        /// Starts the settings window program with <paramref name="arguments"/>; with
        /// <paramref name="blockingChildProcess"/>, waits for it to end. Returns the process, or <c>null</c> if the
        /// program can't be found or started.
        /// </summary>
        public static Process StartUiProgram( string arguments, bool blockingChildProcess )
        {
            return StartProgram( UiProgramPath, arguments, blockingChildProcess );
        }

        private static Process StartProgram( string path, string arguments, bool wait )
        {
            if ( path == null )
            {
                return null;
            }

            try
            {
                Process process = Process.Start( new ProcessStartInfo( path, arguments ) { UseShellExecute = false } );
                if ( wait )
                {
                    process?.WaitForExit();
                }

                return process;
            }
            catch ( Exception e ) when ( e is System.ComponentModel.Win32Exception || e is IOException )
            {
                Trace.TraceWarning( "Cannot start {0}: {1}", path, e.Message );
                return null;
            }
        }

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
        /// Reads a date written by <see cref="RegistryKeyExtensions.SetValueDateTime"/>; <c>false</c> if the key or value
        /// is missing or holds no date.
        /// </summary>
        public static bool TryGetDateTimeFromRegistry( IRegistryKey key, string name, out DateTime value )
        {
            return key.TryGetValueDateTime( name, out value );
        }

        private static object GetValue( string name )
        {
            using ( RegistryKey key = OpenKey( false, false, null ) )
            {
                return key?.GetValue( name );
            }
        }

        private static void SetValue( string name, object value, RegistryValueKind kind )
        {
            using ( RegistryKey key = OpenKey( false, true, null ) )
            {
                key.SetValue( name, value, kind );
            }
        }

        private static ReportingAction GetReportingAction( string name )
        {
            return GetValue( name ) is int value && Enum.IsDefined( typeof(ReportingAction), value ) ? (ReportingAction) value : ReportingAction.Ask;
        }

        /// <summary>Whether error reports are sent (value <c>ErrorReportingAction</c>).</summary>
        public static ReportingAction ErrorReportingAction
        {
            get => GetReportingAction( nameof(ErrorReportingAction) );
            set => SetValue( nameof(ErrorReportingAction), (int) value, RegistryValueKind.DWord );
        }

        /// <summary>Whether usage data (the customer experience improvement program) is sent (value <c>UsageReportingAction</c>).</summary>
        public static ReportingAction UsageReportingAction
        {
            get => GetReportingAction( nameof(UsageReportingAction) );
            set => SetValue( nameof(UsageReportingAction), (int) value, RegistryValueKind.DWord );
        }

        /// <summary>The e-mail address sent with reports; empty if the user gave none.</summary>
        public static string Email
        {
            get => GetValue( nameof(Email) ) as string ?? "";
            set => SetValue( nameof(Email), value ?? "", RegistryValueKind.String );
        }

        /// <summary>
        /// Whether the welcome page of the Visual Studio extension was shown (value <c>VsxWelcomePageDisplayed</c>);
        /// the setup sets it so that an update doesn't show it again.
        /// </summary>
        public static bool VsxWelcomePageDisplayed
        {
            get => GetValue( nameof(VsxWelcomePageDisplayed) ) is int value && value != 0;
            set => SetValue( nameof(VsxWelcomePageDisplayed), value ? 1 : 0, RegistryValueKind.DWord );
        }

        /// <summary>The per-user data directory of the product.</summary>
        public static string LocalApplicationDataDirectory =>
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PostSharp" );

        /// <summary>The directory where reports wait until <see cref="UploadManager"/> sends them.</summary>
        public static string UploadQueueDirectory => Path.Combine( LocalApplicationDataDirectory, "UploadQueue" );

        /// <summary>
        /// Where <see cref="UploadManager"/> sends report packages (value <c>UploadUrl</c>); <c>null</c> if not set, in
        /// which case packages wait in the queue.
        /// </summary>
        public static string UploadUrl => GetValue( nameof(UploadUrl) ) as string;
    }
}
