/*
 * Translates VsixInstaller.exe exit codes into user messages. Four codes get specific wording;
 * every other code gets a generic message naming the code.
 */
using System;

namespace PostSharp.Settings.Vsx
{
    static class VsixInstallerExitCodes
    {
        /// <summary>
        /// Members without explicit values take the previous value plus one, e.g. NotInstalled
        /// 1002, MissingTargetFramework 1006, FilesInUse 1023, NoApplicableSkus 2003. Inserting or
        /// reordering a member shifts every later value and changes which exit code maps to it.
        /// </summary>
        internal enum ErrorCodes
        {

            #region Error Codes
            // Administrative
            AlreadyInstalled = 1001,
            NotInstalled,
            NotPendingDeletion,

            // Extension Manifest Errors
            IdentifierConflict = 1005,
            MissingTargetFramework,
            MissingReferences,
            BreaksExistingExtensions,

            // Installation Errors
            InstallByMsi,
            /// <summary>
            /// Reset to 1011, so 1010 maps to no member.
            /// </summary>
            MissingPackagePart = 1011,
            InvalidExtensionManifest,
            InvalidExtensionPackage,
            NestedExtensionInstall,
            RequiresAdminRights,
            ProxyCredentialsRequired,

            // Administrative
            InvalidPerMachineOperation,

            // Extension Manifest Errors
            ReferenceConstraint,
            Dependency,
            InconsistentNestedReferenceId,
            UnsupportedProduct,

            // Delayed Deletion
            DirectoryExists,
            FilesInUse,

            // Atomic Uninstall
            CannotUninstallOrphanedComponents,
            #endregion

            // Application level
            InvalidCommandLine = 2001,
            InvalidLicense,
            NoApplicableSkus,
            BlockingProcesses

        }

        internal const string InstallerIssueUrl = "https://www.vendor.example/links/installer-issue";
        /// <summary>
        /// Appended to the end of most messages. Being const, the concatenation happens at compile
        /// time.
        /// </summary>
        const string helpMessage = "please report the issue to " + InstallerIssueUrl + ".";

        /// <summary>
        /// The int is cast without validation, so codes with no member fall to the default. E.g.
        /// 1023 gives the locked-files message, while 1010 gives "VsixInstaller.exe failed with
        /// exit code 1010 (unknown value)..." because Enum.GetName returns null for it; 0 behaves
        /// the same.
        /// </summary>
        internal static String GetMessage(int exitCode, VsxPackage package)
        {
            switch ((ErrorCodes) exitCode)
            {
                case ErrorCodes.MissingTargetFramework:
                    // {1} appears twice, both times filled with package.RequiredFramework.
                    return string.Format( "{0} requires {1} or later to be installed on your machine. If you believe that {1} is already installed on your machine, {2}", package.Name, package.RequiredFramework, helpMessage);

                case ErrorCodes.FilesInUse:
                    return "Some files of that need to be updated are locked by another process. Please restart your computer and start the installer again. If the error persists, "+ helpMessage ;

                case ErrorCodes.NoApplicableSkus:
                    return string.Format(
                        "{0} cannot be installed into any version of Visual Studio installed on this machine. It is likely that your machine only contains a preview version of Visual Studio that is not supported by the current version of PostSharp. If you believe it is not the case, {1}",
                        package.Name, helpMessage);
                case ErrorCodes.BlockingProcesses:
                    // Unlike the other cases, this message does not end with helpMessage.
                    return $"Some applications are preventing {package.Name} from being configured. Close Visual Studio and start the installer again after a minute. You can find the list of blocking applications in most recent %temp%\\*VSIXInstaller_*.log file.";


                default:
                    return string.Format("VsixInstaller.exe failed with exit code {0} ({1}). To get help, {2}", exitCode, Enum.GetName(typeof(ErrorCodes), exitCode) ?? "unknown value", helpMessage);
            }
        }

    }
}
