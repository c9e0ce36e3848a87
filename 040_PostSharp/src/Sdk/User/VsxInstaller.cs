/*
 * Decides whether to prompt the user to install or upgrade a Visual Studio 2010 extension, and
 * installs it for the current user. NeedsLaunchGui checks, in order: a stored refusal, a
 * one-minute and a four-hour throttle, the presence of the IDE, a global installation, and the
 * installed extension version compared with the version file beside the running executable.
 * Diagnostic messages build up in one static buffer shared by every method here, and each
 * NeedsLaunchGui call writes that buffer to a temp log. LaunchGuiIfNeeded stores the question time
 * before starting the user program, which is what drives the four-hour throttle. Install copies a
 * fixed file list into the per-user extensions folder and marks it enabled in the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace PostSharp.Sdk.User
{
    [Obfuscation( Exclude  = true, ApplyToMembers = true)]
    internal static class VsxInstaller
    {
        /// <summary>
        /// The buffer is never cleared, so each log write contains every message traced in the
        /// process so far, including messages from methods called directly.
        /// </summary>
        private static readonly StringBuilder trace = new StringBuilder();
        /// <summary>
        /// Files to install and the local version file are read from the directory of the running
        /// executable.
        /// </summary>
        private static readonly string sourceFolder = Path.GetDirectoryName( Process.GetCurrentProcess().MainModule.FileName );
        /// <summary>
        /// The per-user extensions folder is the install target and also the fallback place where
        /// GetInstalledVsx looks for an existing installation.
        /// </summary>
        private static readonly string destinationFolder = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\VisualStudio\\10.0\\Extensions\\BrineMex\\PostSharp\\2.1" );

        private static void Trace( string message, params object[] args )
        {
            // A line break goes only between messages, so the log has no leading blank line.
            if (trace.Length > 0) trace.AppendLine();
            // Formatting happens only when arguments are given, so a message passed without
            // arguments may contain braces as they are.
            if ( args != null && args.Length > 0 ) message = String.Format( message, args );
            trace.Append( message );
        }

        /// <summary>
        /// Determines whether the GUI should be showed immediately to ask the user whether they
        /// want to install the VSX. Note, most of times: do not show the GUI immediately, but
        /// wait four hours since the last question before showing the GUI.
        /// </summary>
        /// <returns></returns>
        public static bool NeedsLaunchGui(bool ignoreLastCheck)
        {
            try
            {
                // Check explicit answer.
                bool? storedAction = UserSettings.InstallVsxAction;
                // Only an explicit false answer stops here; null (never answered) and true both
                // continue to the other checks.
                if (storedAction == false)
                {
                    return false;
                }

                // Check last check.
                if ( ! ignoreLastCheck  )
                {
                    DateTime installVsxLastCheck = UserSettings.InstallVsxLastCheck;
                    // Suppresses repeated checks within a minute. For example, a last check at
                    // 10:00:30 gives 10:01:30, which is later than a current time of 10:01:00, so
                    // the method returns false.
                    if ( installVsxLastCheck.AddMinutes( 1d ) > DateTime.Now )
                    {
                        return false;
                    }
                }

                // Check last question ( don't ask too often ).
                if ( UserSettings.InstallVsxLastQuestion.AddHours(4) > DateTime.Now )
                {
                    // This four-hour throttle applies even when ignoreLastCheck is true. For
                    // example, asked at 08:00 with the current time 11:00 gives 12:00 > 11:00, so
                    // no prompt.
                    return false;
                }


                // Check environment: don't need GUI if VS is not installed or not with licensing, or installer.
                if (!IsVisualStudioInstalled())
                {
                    Trace("Visual Studio is not installed.");
                    return false;
                }

                // A global installation leaves the extension to the setup program, so no prompt is
                // shown.
                if ( ApplicationInfo.IsInstalled)
                {
                    Trace("PostSharp is installed globally. The VSX should be installed from the setup program.");
                    return false;
                }


                // A null result means neither the IDE extensions directory nor the per-user folder
                // holds the extension.
                Version installedVersion = GetInstalledVsx();
                if (installedVersion == null)
                {
                    Trace("The VSX is not installed.");
                    return true;
                }

                // No need to check whether the extension is enabled as the extension is to be file-installed.

                // Check whether upgrade is available.
                if (IsUpgradeAvailable(installedVersion))
                {
                    Trace("An upgrade is available.");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                // The log file is rewritten on every call, whichever branch returned.
                string file = Path.Combine(Path.GetTempPath(), "PostSharp 2.1 VSX Installer.log" );
                File.WriteAllText(file, trace.ToString() );
            }
        }

        public static void LaunchGuiIfNeeded()
        {
            // Passing false keeps the one-minute throttle in effect.
            if (!NeedsLaunchGui(false)) return;

            // Recording the time first makes NeedsLaunchGui return false for the next four hours,
            // whatever the user answers.
            UserSettings.InstallVsxLastQuestion = DateTime.Now;

            UserSettings.StartUserProgram( "/vsx" );
        }




        /// <summary>
        /// Determines whether Visual Studio 2010 is installed.
        /// </summary>
        /// <returns></returns>
        public static bool IsVisualStudioInstalled()
        {
            try
            {
                // A 32-bit process (pointer size 4) reads the key directly, while a 64-bit process
                // reads the Wow6432Node view, where a 32-bit application is registered.
                string key = IntPtr.Size == 4
                                          ? "SOFTWARE\\Microsoft\\VisualStudio\\10.0"
                                          : "SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0";

                using (RegistryKey vsKey =
                    Registry.LocalMachine.OpenSubKey(key))
                {
                    if ( vsKey == null )
                    {
                        return false;
                    }

                    string installDir = vsKey.GetValue("InstallDir") as string;
                    // The IDE counts as installed only when InstallDir is set and devenv.exe
                    // exists in that directory.
                    return !String.IsNullOrEmpty(installDir) &&
                           File.Exists(Path.Combine(installDir, "devenv.exe"));
                }

            }
            catch (System.Security.SecurityException)
            {
                // Lack of registry permission is treated as not installed; other exceptions
                // propagate to the caller.
                return false;
            }
        }

        /// <summary>
        /// Gets the version number of the installed VSX, or null if the VSX is not installed.
        /// </summary>
        /// <returns></returns>
        public static Version GetInstalledVsx()
        {
            return GetInstalledVsx( "2.1" );
        }

        public static Version GetInstalledVsx( string version )
        {
            string keyPath = IntPtr.Size == 4
               ? @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\Setup\VS"
               : @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0\Setup\VS";

            // Registry.GetValue yields the default null when the key or value is absent, which
            // sends control to the per-user folder check.
            string envDir = Registry.GetValue(keyPath, "EnvironmentDirectory" , null) as string;

            if ( envDir != null )
            {
                // We cannot read .version file because it may not be downloaded (user may choose not to download) --
                // we can just check for the presence of the DLL.

                string dll = Path.Combine(envDir, String.Format( "Extensions\\BrineMex\\PostSharp\\{0}\\PostSharp.VisualStudio.v10.dll", version ) );
                // Only the presence of the DLL is required here, because the version file next to
                // it may be absent.
                if ( File.Exists( dll ) )
                {
                    Trace("File {0} found.", dll);
                    string versionFile = Path.Combine( envDir, String.Format( "Extensions\\BrineMex\\PostSharp\\{0}\\PostSharp-{0}.version", version ));
                    // Falls back to the requested version string itself; for example, "2.1"
                    // becomes Version 2.1 when the version file is missing or unreadable.
                    return ReadVersionFile( versionFile ) ?? new Version( version );
                }
            }

            // There is no known registry key on SoS builds, so we rely on default install directory.

            if ( !Directory.Exists( destinationFolder ) )
            {
                // Neither the IDE directory nor the per-user folder holds the extension.
                Trace( "Directory {0} not found.", destinationFolder);
                return null;
            }

            string versionFile2 = Path.Combine(destinationFolder, String.Format("PostSharp-{0}.version", version));
            if ( !File.Exists( versionFile2 ) )
            {
                Trace( "File {0} not found.", versionFile2  );
                return null;
            }

            // A version file that cannot be parsed returns null, which callers treat as not
            // installed.
            return ReadVersionFile( versionFile2 );
        }

        private static Version ReadVersionFile( string file )
        {
            try
            {
                // Trim removes a trailing newline that would otherwise make parsing fail.
                string content = File.ReadAllText( file ).Trim();

                Trace( "Parsing version '{0}'." , content );

                Version versionNumber = new Version(content);

                Trace( "Installed version: {0}", versionNumber );

                return versionNumber;

            }
            catch (Exception e)
            {
                // Any failure, such as a missing file or a malformed version, is logged and yields
                // null.
                Trace( "Cannot parse the version number in file {0}: {1}", file, e.Message );
                return null;
            }

        }

        /// <summary>
        /// Determines whether an upgrade of the VSX is available.
        /// </summary>
        /// <param name="installedVersion"></param>
        /// <returns></returns>
        public static bool IsUpgradeAvailable(Version installedVersion)
        {
            // Parse local version.
            string versionFile = Path.Combine(sourceFolder, "PostSharp-2.1.version");
            // Without a local version file there is nothing to compare, so no upgrade is reported.
            if ( !File.Exists( versionFile ) )
            {
                Trace( "File {0} not found.", versionFile );
                return false;
            }


            string st = File.ReadAllText( versionFile );
            
            Version sourceVersion = new Version(st.Trim());
            Trace( "Source version: {0}; Installed version: {1}", sourceVersion, installedVersion );

            // For example, a source of 2.1.5 against an installed 2.1.3 returns true, and equal
            // versions return false.
            return sourceVersion > installedVersion;
        }

        /// <summary>
        /// Copies the files, then registers the folder as enabled, in that order, so the registry
        /// entry is written only after every copy succeeded.
        /// </summary>
        public static void Install()
        {
            // Files to copy.
            string[] fileNames = new string[]
                                      {
                                          "PostSharp.HQ.exe",
                                          "PostSharp.VisualStudio.v10.dll",
                                          "ActiproSoftware.Wizard.Wpf351.dll",
                                          "ActiproSoftware.Shared.Wpf351.dll",
                                          "PostSharp.dll",
                                          "PostSharp.Sdk.dll",
                                          "PostSharp.Settings.dll",
                                          "PostSharp.VisualStudio.v10.pkgdef",
                                          "extension.vsixmanifest",
                                          "PostSharp-2.1.version"
                                      };

            // Create destination folder.
            if (!Directory.Exists(destinationFolder))
            {
                // CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(destinationFolder);
            }

            // Copy files.
            foreach (string fileName in fileNames)
            {
                // Existing files are overwritten. A missing source file throws, stopping the loop
                // and leaving earlier files already copied.
                File.Copy(
                    Path.Combine(sourceFolder, fileName),
                    Path.Combine(destinationFolder, fileName), true);
            }

            // Activate.
            using (RegistryKey key =
                Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\VisualStudio\10.0\ExtensionManager\EnabledExtensions",
                    true)
                ?? Registry.CurrentUser.CreateSubKey(
                       @"Software\Microsoft\VisualStudio\10.0\ExtensionManager\EnabledExtensions"))
            {
                // The value name combines an extension identifier with a version, and its data is
                // the install folder with a trailing backslash.
                key.SetValue("6b64273a-53a8-47f7-a303-77fa4879b780,2.1", destinationFolder+@"\");
                
            }
        }


        private static RegistryKey OpenOrCreateSubKey(string key)
        {
            // Opens the key under the current user writable, or creates it when it is absent.
            return Registry.CurrentUser.OpenSubKey(key, true) ?? Registry.CurrentUser.CreateSubKey(key);
        }
    }
}
