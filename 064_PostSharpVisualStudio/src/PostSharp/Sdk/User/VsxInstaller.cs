/*
 * Decides whether to offer installing or upgrading the Visual Studio extension, and performs the
 * per-user install by copying files into the local application data extension folder and
 * registering that folder with the extension manager. LaunchGuiIfNeeded runs the NeedsLaunchGui
 * checks: user settings and throttling first, then the registry for Visual Studio, then the
 * installed extension version, then a comparison with the version file next to the running
 * executable. Every step appends to one shared static trace buffer, which NeedsLaunchGui writes to
 * a log file in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace PostSharp.Sdk.User
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    public static class VsxInstaller
    {
        /// <summary>
        /// Shared across all calls and never cleared, so each log file written by NeedsLaunchGui
        /// holds every message traced so far in this process.
        /// </summary>
        private static readonly StringBuilder trace = new StringBuilder();

        /// <summary>
        /// Folder of the running executable; Install and IsUpgradeAvailable read their source files
        /// from here.
        /// </summary>
        private static readonly string sourceFolder
            = Path.GetDirectoryName( Process.GetCurrentProcess().MainModule.FileName );

        private static readonly string destinationFolder =
            Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
                @"Microsoft\VisualStudio\10.0\Extensions\BrineMex\PostSharp\2.1" );

        /// <summary>
        /// Separates entries with newlines and only formats when arguments are given, so a message
        /// containing braces but no arguments is stored as is.
        /// </summary>
        private static void Trace( string message, params object[] args )
        {
            if ( trace.Length > 0 )
                trace.Append( Environment.NewLine );

            if ( args != null && args.Length > 0 )
                message = string.Format( message, args );

            trace.Append( message );
        }

        public static bool NeedsLaunchGui()
        {
            try
            {
                if ( UserSettings.InstallVsxAction == false )
                    return false;

                // Throttles checks to one per minute: with a last check at 10:00:00 and the time
                // now 10:00:30, 10:01:00 is later than now, so the method returns false.
                if ( UserSettings.InstallVsxLastCheck.AddMinutes( 1 ) > DateTime.Now )
                    return false;

                // Waits four hours after the user was last asked, which LaunchGuiIfNeeded records
                // before starting the program.
                if ( UserSettings.InstallVsxLastQuestion.AddHours( 4 ) > DateTime.Now )
                    return false;

                // Recorded only after the throttling tests pass, so skipped calls do not push the
                // next check further out.
                UserSettings.InstallVsxLastCheck = DateTime.Now;

                if ( !IsVisualStudioInstalled() )
                {
                    // VS is not installed. We don't want to install extensions.
                    Trace( "Visual Studio is not installed." );
                    return false;
                }

                Version installedVersion = GetInstalledVsx();

                if ( installedVersion == null )
                {
                    Trace( "The VSX is not installed." );

                    // The extension is not installed.
                    return true;
                }

                if ( IsUpgradeAvailable( installedVersion ) )
                {
                    Trace( "An upgrade is available." );
                    // There is an upgrade.
                    return true;
                }

                return false;
            }
            finally
            {
                // Runs even when a check throws, so the trace reaches the log before the exception
                // propagates.
                string logPath = Environment.ExpandEnvironmentVariables( @"%TEMP%\PostSharp 2.1 VSX Installer.log" );
                File.WriteAllText( logPath, trace.ToString() );
            }
        }

        public static void LaunchGuiIfNeeded()
        {
            if ( !NeedsLaunchGui() )
                return;

            // Stamped before the program starts, so the four-hour wait in NeedsLaunchGui applies
            // whether or not the user installs.
            UserSettings.InstallVsxLastQuestion = DateTime.Now;

            UserSettings.StartUserProgram( "/vsx" );
        }

        public static bool IsVisualStudioInstalled()
        {
            // A 4-byte pointer means a 32-bit process, which reads the plain path; a 64-bit
            // process must name the Wow6432Node branch explicitly to reach the 32-bit Visual
            // Studio keys.
            string key = IntPtr.Size == 4
                             ? @"SOFTWARE\Microsoft\VisualStudio\10.0"
                             : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0";

            using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey( key ))
            {
                if ( subkey == null )
                    return false;
                else
                {
                    string installDir = subkey.GetValue( "InstallDir" ) as string;
                    // A key alone is not enough; the InstallDir value must point to a folder that
                    // really contains devenv.exe.
                    return !string.IsNullOrEmpty( installDir ) && System.IO.File.Exists( System.IO.Path.Combine( installDir, "devenv.exe" ) );
                }
            }
        }

        public static Version GetInstalledVsx()
        {
            return GetInstalledVsx( "2.1" );
        }

        public static Version GetInstalledVsx( string version )
        {
            string key = IntPtr.Size == 4
                             ? @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\Setup\VS"
                             : @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0\Setup\VS";

            string vsFolder = Registry.GetValue( key, "EnvironmentDirectory", null ) as string;

            if ( vsFolder != null )
            {
                // First looks for a machine-wide install under the Visual Studio environment
                // folder.
                string vsxPath = Path.Combine( vsFolder, string.Format( @"Extensions\BrineMex\PostSharp\{0}\PostSharp.VisualStudio.v10.dll", version ) );

                if ( File.Exists( vsxPath ) )
                {
                    Trace( "File {0} found.", vsxPath );

                    string versionFile =
                        Path.Combine( vsFolder,
                                      string.Format( @"Extensions\BrineMex\PostSharp\{0}\PostSharp-{0}.version",
                                                     version ) );

                    // When the version file is missing or unreadable, falls back to the requested
                    // version text, so "2.1" yields Version 2.1.
                    return ReadVersionFile( versionFile ) ?? new Version( version );
                }
            }

            // We might be installed in VS Express, so let's look in %LOCALAPPDATA%.

            if ( !Directory.Exists( destinationFolder ) )
            {
                Trace( "Directory {0} not found.", destinationFolder );
                return null;
            }

            // ReSharper disable AssignNullToNotNullAttribute
            string versionFilePath = Path.Combine( destinationFolder, string.Format( @"PostSharp-{0}.version", version ) );
            // ReSharper restore AssignNullToNotNullAttribute

            if ( !File.Exists( versionFilePath ) )
            {
                Trace( "File {0} not found.", versionFilePath );

                return null;
            }
            
            // Returns null if the file cannot be parsed, which NeedsLaunchGui treats as not
            // installed.
            return ReadVersionFile( versionFilePath );
        }

        private static Version ReadVersionFile( string file )
        {
            try
            {
                // Any read or parse failure is caught below and logged, and the method then
                // returns null.
                string sourceVersionString = File.ReadAllText( file ).Trim();

                Trace( "Parsing version '{0}'.", sourceVersionString );

                Version installedVersion = new Version( sourceVersionString );
                Trace( "Installed version: {0}", installedVersion );
                return installedVersion;
            }
            catch ( Exception e )
            {
                Trace( "Cannot parse the version number in file {0}: {1}", file, e.Message );

                return null;
            }
        }

        public static bool IsUpgradeAvailable( Version installedVersion )
        {
            string sourceVersionPath = Path.Combine( sourceFolder, "PostSharp-2.1.version" );

            if ( !File.Exists( sourceVersionPath ) )
            {
                Trace( "File {0} not found.", sourceVersionPath );
                // Without a source version file there is nothing to compare, so no upgrade is
                // reported.
                return false;
            }

            string sourceVersionString = File.ReadAllText( sourceVersionPath ).Trim();

            // Unlike ReadVersionFile, a malformed file here throws to the caller.
            Version sourceVersion = new Version( sourceVersionString );

            Trace( "Source version: {0}; Installed version: {1}", sourceVersion, installedVersion );

            return sourceVersion > installedVersion;
        }

        public static void Install()
        {
            string[] files = {
                                 "PostSharp.UI.exe", 
                                 "PostSharp.VisualStudio.v10.dll",
                                 "ActiproSoftware.Navigation.Wpf351.dll", 
                                 "ActiproSoftware.Wizard.Wpf351.dll", 
                                 "ActiproSoftware.Shared.Wpf351.dll", 
                                 "PostSharp.dll",
                                 "PostSharp.Sdk.dll",
                                 "PostSharp.VisualStudio.v10.pkgdef",
                                 "extension.vsixmanifest",
                                 "PostSharp-2.1.version",
                             };

            // Creates the same per-user folder that GetInstalledVsx checks as its fallback.
            if ( !Directory.Exists( destinationFolder ) )
                Directory.CreateDirectory( destinationFolder );

            foreach ( string file in files )
            {
                // Overwrites existing files so an upgrade replaces the earlier copies; a missing
                // source file throws and stops the remaining copies.
                File.Copy( Path.Combine( sourceFolder, file ), Path.Combine( destinationFolder, file ), true );
            }

            using ( RegistryKey key = OpenOrCreateSubKey( @"Software\Microsoft\VisualStudio\10.0\ExtensionManager\EnabledExtensions" ) )
            {
                // The value is the destination folder with a trailing backslash, stored under the
                // current user's hive.
                key.SetValue( "6b64273a-53a8-47f7-a303-77fa4879b780,2.1", destinationFolder + @"\" );
            }
        }

        private static RegistryKey OpenOrCreateSubKey( string key )
        {
            // Opens the key writable when it exists, otherwise creates it, so SetValue always gets
            // a writable key.
            return Registry.CurrentUser.OpenSubKey( key, true ) ?? Registry.CurrentUser.CreateSubKey( key );
        }
    }
}
