/*
 * Adds a Code Analysis configuration property page for two project types to the current user's
 * registry under the Visual Studio application root, then loads a further package if it is
 * installed but not yet loaded. The public static entry point wraps the given shell in a new
 * instance and runs the instance method. Nothing is written unless the shell reports the code
 * analysis package as installed. InstallPropertyPage builds one key path per project type,
 * GetKeyName turns it into a path relative to the hive, and OpenWritableRegistryKey opens or
 * creates that path under HKEY_CURRENT_USER.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Settings;
using PostSharp.VisualStudio.Package;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    public sealed class FxCopPropertyPageHack
    {
        private readonly IVsShell shell;

        private FxCopPropertyPageHack(IVsShell shell)
        {
            this.shell = shell;
        }

        private void InstallFxcopPropertyPage()
        {
            Guid codeAnalysisPackage = new Guid("72391CE3-743A-4a55-8927-4217541F6517");
            Guid csharpPackage = new Guid("FAE04EC0-301F-11d3-BF4B-00C04F79EFBC");
            Guid vbPackage = new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF");
            Guid ruleSetEditorPackage = new Guid("F184B08F-C81C-45f6-A57F-5ABD9991F28F");

            int isCodeAnalysisInstalled;
            // A failing HRESULT from the shell becomes an exception, so no registry key is
            // written.
            Marshal.ThrowExceptionForHR(this.shell.IsPackageInstalled(ref codeAnalysisPackage, out isCodeAnalysisInstalled));

            if (isCodeAnalysisInstalled == 0)
            {
                TraceUtility.TraceInformation("Code Analysis is not installed. Don't add property panes.");
                return;
            }

            TraceUtility.TraceInformation("Adding property panes for Code Analysis.");

            // Writes one key under each of the two project type GUIDs, naming the page by the
            // vbPackage GUID, with PageOrder 3 and default value "Code Analysis".
            this.InstallPropertyPage(
                new Guid[] { csharpPackage, ruleSetEditorPackage },
                vbPackage,
                3,
                "Code Analysis");

            // Ensure the Rule set editor package is loaded.
            var packageGuide = new Guid("B20604B0-72BC-4953-BB92-95BF26D30CFA");
            int isPackageInstalled;

            Marshal.ThrowExceptionForHR(this.shell.IsPackageInstalled(ref packageGuide, out isPackageInstalled));
            if (isPackageInstalled == 0)
            {
                return;
            }

            IVsPackage package;

            // A non-null package means it is already loaded, so the method stops here.
            this.shell.IsPackageLoaded(ref packageGuide, out package);
            if (package != null)
            {
                return;
            }

            // Only an HRESULT of 0 (S_OK) is traced as success; any other code is traced as a
            // failure.
            if (this.shell.LoadPackage(ref packageGuide, out package) == 0)
            {
                TraceUtility.TraceInformation("Successfully loaded package 'Code Analysis Rule Set Editor'.");
            }
            else
            {
                TraceUtility.TraceInformation("Failed to load package 'Code Analysis Rule Set Editor'.");
            }
        }

        private void InstallPropertyPage(Guid[] projectTypesGuid, Guid propertyPageGuid, int pageOrder, string name)
        {
            for (int i = 0; i < projectTypesGuid.Length; ++i)
            {
                // Doubled braces in the format give literal braces, e.g.
                // Projects\{a}\ConfigPropertyPages\{b}.
                using (var registryKey = OpenWritableRegistryKey(this.GetKeyName(
                    string.Format(
                        @"Projects\{{{0}}}\ConfigPropertyPages\{{{1}}}",
                        projectTypesGuid[i],
                        propertyPageGuid))))
                {
                    TraceUtility.TraceInformation(
                        "Writing registry key '{0}'",
                        registryKey.ToString());

                    registryKey.SetValue("PageOrder", pageOrder, RegistryValueKind.DWord);
                    // A null value name sets the key's default value.
                    registryKey.SetValue(null, name, RegistryValueKind.String);
                }
            }
        }

        private static RegistryKey OpenWritableRegistryKey(string keyName)
        {
            // OpenSubKey with write access returns null when the key is missing, and CreateSubKey
            // then creates it.
            return Registry.CurrentUser.OpenSubKey(keyName, true) ??
                Registry.CurrentUser.CreateSubKey(keyName);
        }

        // Provides short form of the registry root key (e.g. Software\Microsoft\VisualStudio\10.0\ instead of
        // HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\10.0.
        private string GetKeyName(string subKey)
        {
            string fullKey = PostSharpPackage.Instance.ApplicationRegistryRoot.Name + @"\" + subKey;
            // Example: "HKEY_CURRENT_USER\Software\X\sub" becomes "Software\X\sub". The appended
            // backslash means a separator is always found, and the result is opened under
            // CurrentUser whatever hive the root named.
            int startIndex = fullKey.IndexOf('\\');
            return fullKey.Substring(startIndex + 1);
        }

        [InitializeOnce]
        [ThreadAffine]
        public static void InstallFxcopPropertyPage(IVsShell shell)
        {            
            new FxCopPropertyPageHack(shell).InstallFxcopPropertyPage();

        }
    }
}
