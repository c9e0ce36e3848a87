/*
 * Decides whether the Visual Studio extension should be offered for a per-user install or upgrade,
 * and performs that install. GetSuggestedAction runs a chain of early exits before comparing the
 * installed extension version against the version file beside the running executable. The exits
 * are: UI disabled, user declined, checked within a minute, asked within four hours, no Visual
 * Studio, or a machine-wide install present. LaunchGuiIfNeeded stamps the question time and starts
 * the UI program, while Install copies the fixed file list into the local application data folder
 * and registers it. Optional tracing collects messages in a shared static StringBuilder, which
 * GetSuggestedAction writes to a temp log.
 */
namespace PostSharp.Sdk.User
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Text;
    using Microsoft.Win32;
    using PostSharp.Sdk.Utilities;

    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal static class VsxInstaller
    {
        /// <summary>
        /// Install and IsUpgradeAvailable read whatever lies in the folder of the running process's
        /// main module.
        /// </summary>
        private static readonly string sourceFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        /// <summary>
        /// Per-user extension folder under local application data; GetInstalledVsx and
        /// GetLockingProcesses also look here.
        /// </summary>
        private static readonly string destinationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\VisualStudio\10.0\Extensions\BrineMex\PostSharp\2.1");

        /// <summary>
        /// Every name here must exist in sourceFolder, because Install copies each one and a
        /// missing file makes File.Copy throw partway through the list.
        /// </summary>
        private static readonly string[] files = new[]
        {            
            "PostSharp.HQ.exe",
            "PostSharp.HQ.exe.config",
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

        public const string OurVsxId = "B1E3658F-0093-4C51-B4D2-5B31354F3E77";
        /// <summary>
        /// Null means tracing is off, and Trace drops messages until EnableTracing creates the
        /// buffer.
        /// </summary>
        private static StringBuilder trace;

        /// <summary>
        /// A second call keeps the existing buffer and the messages already in it.
        /// </summary>
        public static void EnableTracing()
        {
            if (trace == null)
            {
                trace = new StringBuilder();
            }
        }

        private static void Trace(string message, params object[] args)
        {
            if (trace == null)
            {
                return;
            }

            // Separates messages with newlines without leaving a leading blank line.
            if (trace.Length > 0)
            {
                trace.Append(Environment.NewLine);
            }

            // Formatting only when arguments are passed lets a message with no arguments contain
            // literal braces without String.Format throwing.
            if (args != null && args.Length > 0)
            {
                message = String.Format(message, args);
            }

            trace.Append(message);
        }

        /// <summary>
        /// The flags let a caller bypass the one-minute recheck and the user's stored answers. If
        /// tracing is enabled, the finally block writes the trace on every return path, and also
        /// when an exception propagates.
        /// </summary>
        public static VsxInstallerAction GetSuggestedAction(bool ignoreLastCheck = false, bool ignoreUserSettings = false)
        {
            if (UserSettings.DisableAnyUserInterface)
            {
                return VsxInstallerAction.None;
            } 

            try
            {
                if (!ignoreUserSettings)
                {                    
                    // Only an explicit "do not install" stops here; no answer yet falls through.
                    if (!UserSettings.InstallVsxAskQuestion)
                    {
                        return VsxInstallerAction.None;
                    }
                }

                if (!ignoreLastCheck)
                {
                    // A missing or unparsable timestamp becomes DateTime.MinValue, so the throttle
                    // does not block. Example: with a last check at 10:00:30, every call before
                    // 10:01:30 returns None.
                    var installVsxLastCheck = UserSettings.GetRegistryValue(false, UserSettings.UserRegistryKeyName, "InstallVsxLastCheck", null) is string lastCheck && DateTime.TryParse(lastCheck, out var lastCheckTime) ? lastCheckTime : DateTime.MinValue;
                    if (installVsxLastCheck.AddMinutes(1) > DateTime.Now)
                    {
                        return VsxInstallerAction.None;
                    }
                }

                if (!ignoreUserSettings)
                {
                    // LaunchGuiIfNeeded sets InstallVsxLastQuestion, so once the UI has been shown
                    // the user is not asked again for four hours.
                    if (UserSettings.InstallVsxLastQuestion.AddHours(4) > DateTime.Now)
                    {
                        return VsxInstallerAction.None;
                    }
                }

                if (!IsVisualStudioInstalled())
                {
                    Trace("Visual Studio is not installed.");
                    return VsxInstallerAction.None;
                }

                // A non-null all-users key means a machine-wide install exists, and this per-user
                // path leaves it alone.
                if (UserSettings.OpenRegistryKey(allUsers: true) != null)
                {
                    if (trace != null)
                    {
                        Trace(@"PostSharp is installed globally. The VSX should be installed from the setup program.");
                    }

                    return VsxInstallerAction.None;
                }

                var installedVersion = GetInstalledVsx();
                if (installedVersion == null)
                {
                    Trace("The VSX is not installed.");
                    return VsxInstallerAction.Install;
                }
                else
                {
                    // When the version file beside the executable is missing, IsUpgradeAvailable
                    // returns false and no action is suggested.
                    if (IsUpgradeAvailable(installedVersion))
                    {
                        Trace("An upgrade is available.");
                        return VsxInstallerAction.Upgrade;
                    }

                    return VsxInstallerAction.None;
                }
            }
            finally
            {
                // Write trace
                try
                {                
                    if (trace != null && trace.Length > 0)
                    {
                        // A fresh GUID in each log name stops repeated runs from overwriting one
                        // another's logs. The buffer is not cleared, so a later log repeats
                        // earlier messages.
                        string traceFile = Path.Combine(Path.GetTempPath(), String.Format("PostSharp 2.1 VSX Installer {0}.log", Guid.NewGuid()));
                        File.WriteAllText(traceFile, trace.ToString());
                    }
                }
                catch {}
            }
        }

        public static void LaunchGuiIfNeeded()
        {
            // Both Install and Upgrade open the same UI program.
            if (GetSuggestedAction() != VsxInstallerAction.None)
            {
                // The time is recorded before the UI starts, so the four-hour rule in
                // GetSuggestedAction applies even if starting the program throws.
                UserSettings.InstallVsxLastQuestion = DateTime.Now;
                UserSettings.StartUiProgram("/vsx", false);
            }
        }

        public static bool IsVisualStudioInstalled()
        {
            // Check the presence of Visual Studio in the registry.
            try
            {
                
                string keyName;
                // IntPtr.Size is 4 in a 32-bit process, where registry redirection already maps to
                // the 32-bit view. A 64-bit process must name the Wow6432Node path explicitly to
                // reach the same keys.
                if (IntPtr.Size == 4)
                {
                    keyName = @"SOFTWARE\Microsoft\VisualStudio\10.0";
                }
                else
                {
                    keyName = @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0";
                }

                RegistryKey k = Registry.LocalMachine.OpenSubKey(keyName);

                if (k == null)
                {
                    return false;
                }

                using (k)
                {
                    string installDir = k.GetValue("InstallDir") as string;
                    // Requires a non-empty InstallDir value and devenv.exe actually present there,
                    // so a leftover registry entry reads as not installed.
                    return !String.IsNullOrEmpty(installDir) && File.Exists(Path.Combine(installDir, "devenv.exe"));
                }
            }
            catch (SecurityException)
            {
                // This may happen in a partially trusted scenario.
                return false;
            }
        }
    

        /// <summary>
        /// Checks the enabled-extension registrations for Visual Studio 10.0, then 11.0, and only
        /// then falls back to the file-based search for version 2.1.
        /// </summary>
        public static Version GetInstalledVsx()
        {
            // The installed version is returned even when the extension is not enabled.
            return GetEnabledVsixVersion("10.0", OurVsxId) ?? 
                GetEnabledVsixVersion("11.0", OurVsxId) ?? 
                GetInstalledVsx("2.1");
        }

        
        /// <summary>
        /// Returns the processes that hold any destination copy open, or null when detection
        /// throws, so callers must tell null apart from an empty list.
        /// </summary>
        public static IList<Process> GetLockingProcesses()
        {
            string[] destinationFiles = new string[files.Length];
            for (int i = 0; i < destinationFiles.Length; i++)
            {
                destinationFiles[i] = Path.Combine(destinationFolder, files[i]);
            }

            try
            {
                return FilesInUseDetection.GetProcessesUsingFiles(destinationFiles);
            }
            catch
            {
                return null;
            }
        }

         
        /// <summary>
        /// Looks first in the Extensions folder under the Visual Studio environment directory, then
        /// in the per-user destinationFolder.
        /// </summary>
        public static Version GetInstalledVsx(string version)
        {
            string extensionManagerKeyName;
            if (IntPtr.Size == 4)
            {
                extensionManagerKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\Setup\VS";
            }
            else
            {
                extensionManagerKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0\Setup\VS";
            }

            var environmentDirectory = Registry.GetValue(extensionManagerKeyName, "EnvironmentDirectory", null) as string;

            if (environmentDirectory != null)
            {
                string installedFilePath = Path.Combine(environmentDirectory, String.Format(@"Extensions\BrineMex\PostSharp\{0}\PostSharp.VisualStudio.v10.dll", version));
                if (File.Exists(installedFilePath))
                {
                    Trace("File {0} found.", installedFilePath);

                    string versionFile = Path.Combine(environmentDirectory, String.Format(@"Extensions\BrineMex\PostSharp\{0}\PostSharp-{0}.version", version));
                    // When the DLL exists but its version file is missing or unparsable, the
                    // folder's version is returned instead. For example, "2.1" gives Version 2.1.
                    return ReadVersionFile(versionFile) ?? new Version(version);
                }
            }

            // Try to find the file in LocalAppData
            if (!Directory.Exists(destinationFolder))
            {
                Trace("Directory {0} not found.", destinationFolder);
                return null;
            }

            // The per-user check needs only the version file named after the version argument, not
            // the DLL.
            string f = Path.Combine(destinationFolder, String.Format("PostSharp-{0}.version", version));

            if (!File.Exists(f))
            {
                Trace("File {0} not found.", f);
                return null;
            }
             
            // Unlike the environment-directory branch, an unparsable file here returns null rather
            // than a fallback version.
            return ReadVersionFile(f);
        }

        /// <summary>
        /// Trims surrounding whitespace and newlines before parsing. Any read or parse failure is
        /// traced and turned into null.
        /// </summary>
        private static Version ReadVersionFile(string file)
        {
            try
            {
                string versionString = File.ReadAllText(file).Trim();
                Trace("Parsing version '{0}'.", versionString);

                var version = new Version(versionString);

                Trace("Installed version: {0}", version);
                return version;
            }
            catch (Exception e)
            {
                Trace("Cannot parse the version number in file {0}: {1}", file, e.Message);
                return null;
            }
        }

        public static bool IsUpgradeAvailable(Version installedVersion)
        {
            var sourceFile = Path.Combine(sourceFolder, "PostSharp-2.1.version");
            if (!File.Exists(sourceFile))
            {
                Trace("File {0} not found.", sourceFile);
                return false;
            }

            // Check the version number.
            var sourceVersionText = File.ReadAllText(sourceFile).Trim();
            // Unlike ReadVersionFile, a malformed source file makes the Version constructor throw
            // to the caller.
            var sourceVersion = new Version(sourceVersionText);

            Trace("Source version: {0}; Installed version: {1}", sourceVersion, installedVersion);
            // Version comparison goes component by component, so 2.1.10 is greater than 2.1.9,
            // which a string comparison would get wrong.
            return sourceVersion > installedVersion;
        }


        /// <summary>
        /// Overwrites existing files, so the same method serves both install and upgrade. A locked
        /// destination file makes File.Copy throw, leaving the files copied before it already
        /// replaced.
        /// </summary>
        public static void Install()
        {
            // Create destination directory if it does not exist.
            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            // Copies all files.
            foreach (var file in files)
            {
                File.Copy(Path.Combine(sourceFolder, file), Path.Combine(destinationFolder, file), true);
            }

            // Write the registry entries.
            const string enabledExtensions = @"Software\Microsoft\VisualStudio\10.0\ExtensionManager\EnabledExtensions";

            // Opens the key for writing, or creates it when absent. The value name pairs an
            // identifier with the version after a comma, and the data is the folder with a
            // trailing backslash.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(enabledExtensions, true) ?? Registry.CurrentUser.CreateSubKey(enabledExtensions))
            {
                key.SetValue("6b64273a-53a8-47f7-a303-77fa4879b780,2.1", destinationFolder + @"\");
            }
        }


        /// <summary>
        /// Gets the version of the enabled extension of a specific given product, in a specific
        /// version, regardless of the plugin version.
        /// </summary>
        /// <param name="vsVersion">The Visual Studio version (such as "10.0" or "11.0").</param>
        /// <param name="id">The plugin identifier.</param>        
        /// <returns>The version of the enabled VSX extension, or <b>null</b> if the VSX is not installed,
        /// not enabled or not valid.</returns>
        private static Version GetEnabledVsixVersion(string vsVersion, string id)
        {
            RegistryKey rootkey = Registry.CurrentUser.OpenSubKey(String.Format(@"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions", vsVersion), false);
            if (rootkey == null)
            {
                return null;
            }

            using (rootkey)
            {
                foreach (var name in rootkey.GetValueNames())
                {
                    if (name.StartsWith(id + ",", StringComparison.OrdinalIgnoreCase))
                    {
                        // A suffix that is not a valid version makes the constructor throw out of
                        // this method.
                        return new Version(name.Substring(id.Length + 1));
                    }
                }
            }

            return null;
        }
    }
}
