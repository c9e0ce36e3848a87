/*
 * Turns a VsixInstaller.exe exit code into a user-facing message for a package. Four codes get
 * tailored text that uses the package's name or required framework. Any other code falls back to a
 * generic message that shows the number and its enum name. Every message ends with the shared help
 * sentence.
 */
using System;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Holds the exit-code enum and the message helper.
    /// </summary>
    internal static class VsixInstallerExitCodes
    {
        // https://msdn.microsoft.com/en-us/library/ff767532.aspx#changes
        // http://download.microsoft.com/download/A/3/D/A3D87578-59DF-44C8-9B87-420EACDCD863/Update_Extension_Developer_Kit_Visual_Studio_2013.pdf
        internal enum ErrorCodes
        {
            /// <summary>
            /// Values after an explicit number count up from it: NotInstalled is 1002,
            /// MissingTargetFramework is 1006, and FilesInUse is 1023. Inserting a member therefore
            /// changes every later value until the next explicit number.
            /// </summary>
            AlreadyInstalled = 1001,
            NotInstalled,
            NotPendingDeletion,
            IdentifierConflict = 1005,
            MissingTargetFramework,
            MissingReferences,
            BreaksExistingExtensions,
            InstallByMsi,
            MissingPackagePart = 1011,
            InvalidExtensionManifest,
            InvalidExtensionPackage,
            NestedExtensionInstall,
            RequiresAdminRights,
            ProxyCredentialsRequired,
            InvalidPerMachineOperation,
            ReferenceConstraint,
            Dependency,
            InconsistentNestedReferenceId,
            UnsupportedProduct,
            DirectoryExists,
            FilesInUse,
            CannotUninstallOrphanedComponents,

            /// <summary>
            /// Starts a second range: InvalidLicense is 2002, NoApplicableSkus is 2003 and
            /// BlockingProcesses is 2004.
            /// </summary>
            InvalidCommandLine = 2001,
            InvalidLicense,
            NoApplicableSkus,
            BlockingProcesses
        }

        /// <summary>
        /// Appended to the end of each message.
        /// </summary>
        const string helpMessage = "please report the issue to https://www.installer-support.example/links/installer-issue.";

        /// <summary>
        /// The cast accepts any int, including codes with no enum member. Such codes fall to the
        /// default branch.
        /// </summary>
        internal static string GetMessage(int exitCode, VsxPackage package)
        {
            switch ((ErrorCodes)exitCode)
            {
                case ErrorCodes.MissingTargetFramework:
                    return package.Name + " requires " + package.RequiredFramework + " or later to be installed on your machine. " +
                           "If you believe that " + package.RequiredFramework + " is already installed on your machine, " + helpMessage;

                case ErrorCodes.FilesInUse:
                    return "Some files of that need to be updated are locked by another process. " +
                           "Please restart your computer and start the installer again. If the error persists, " + helpMessage;

                case ErrorCodes.NoApplicableSkus:
                    return package.Name + " cannot be installed into any version of Visual Studio installed on this machine. " +
                           "It is likely that your machine contains a preview version of Visual Studio that is not supported by the current version of PostSharp. " +
                           "If you believe it is not the case, " + helpMessage;

                case ErrorCodes.BlockingProcesses:
                    return "Some applications are preventing " + package.Name + " from being configured. " +
                           "Close Visual Studio and start the installer again after a minute. You can find the list of blocking applications " +
                           @"in most recent %temp%\VSIXInstaller_*.log file.";

                default:
                    // Enum.GetName returns null for undefined codes such as 1004 or 1010, which
                    // then show as "unknown value". Code 1002 shows as "exit code 1002
                    // (NotInstalled)".
                    return $"VsixInstaller.exe failed with exit code {exitCode} ({Enum.GetName(typeof(ErrorCodes), exitCode) ?? "unknown value"}). " +
                           $"To get help, {helpMessage}";
            }
        }
    }
}
