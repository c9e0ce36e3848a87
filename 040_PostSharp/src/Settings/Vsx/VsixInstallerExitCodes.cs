using System;

namespace PostSharp.Settings.Vsx
{
    internal static class VsixInstallerExitCodes
    {
        private const string helpMessage = "please report the issue to " + InstallerIssueUrl + ".";

        internal const string InstallerIssueUrl = "https://www.vendor.example/links/installer-issue";

        // https://docs.microsoft.com/en-us/visualstudio/extensibility/vsix-extension-installation-error-codes
        internal enum ErrorCodes
        {
            AlreadyInstalled = 1001,
            NotInstalled = 1002,
            NotPendingDeletion = 1003,

            IdentifierConflict = 1005,

            /// <summary>
            /// The version of the application is lower than the minimum required
            /// by the extensions to be installed.
            /// </summary>
            /// <remarks>
            /// <para>
            /// For example, the extension requests `[15.0;]` but no such
            /// version exists.
            /// </para>
            /// <list type="bullet">
            /// <item>
            /// <description>
            /// This is typically an issue with .NET Framework, and we recommend to
            /// ask the user to install the appropriate version of it and avoid
            /// moving to .NET 4.7.
            /// </description>
            /// </item>
            /// <item>
            /// <description>
            /// This is the opposite case of MissingReferences and reasons are completely different.
            /// </description>
            /// </item>
            /// </list>
            /// </remarks>
            MissingTargetFramework = 1006, // parameter: .NET version

            /// <summary>
            /// The extension depends on another extension that is not yet installed.
            /// </summary>
            MissingReferences = 1007,

            /// <summary>
            /// Another extension depends on the current extension.
            /// </summary>
            BreaksExistingExtensions = 1008,

            InstallByMsi = 1009,
            MissingPackagePart = 1011,
            InvalidExtensionManifest = 1012,
            InvalidExtensionPackage = 1013,
            NestedExtensionInstall = 1014,
            RequiresAdminRights = 1015,
            ProxyCredentialsRequired = 1016,
            InvalidPerMachineOperation = 1017,
            ReferenceConstraint = 1018,
            Dependency = 1019,
            InconsistentNestedReferenceId = 1020,
            UnsupportedProduct = 1021,
            DirectoryExists = 1022,
            FilesInUse = 1023,
            CannotUninstallOrphanedComponents = 1024,

            InvalidCommandLine = 2001,
            InvalidLicense = 2002,
            NoApplicableSkus = 2003,
            BlockingProcesses = 2004,
        }

        /// <summary>
        /// Some unknown error messages.
        /// Documented ones are listed in ErrorCodes.
        ///
        /// 1000          GENERIC ERRORS
        /// 1004          ACTION PROCESSING ERRORS
        /// 1010          Vendor signature verification failed
        /// 1025-1999     GENERIC ERRORS
        /// 2000          USER CANCELLED
        /// 2005          LICENSE AGREEMENT ERRORS
        /// 2500-4000     INSTALLER API ERRORS
        /// </summary>
        internal static string GetMessage( int exitCode, VsxPackage package )
        {
            #pragma warning disable format
            return (ErrorCodes) exitCode switch
            {
                ErrorCodes.MissingTargetFramework =>
                    $"{package.Name} requires {package.RequiredFramework} or later to be installed on your machine. " +
                    $"If you believe that {package.RequiredFramework} is already installed on your machine, " +
                    $"please report the issue to {InstallerIssueUrl}.",
                ErrorCodes.FilesInUse =>
                    $"Some files of that need to be updated are locked by another process. " +
                    $"Please restart your computer and start the installer again. " +
                    $"If the error persists, please report the issue to {InstallerIssueUrl}.",
                ErrorCodes.NoApplicableSkus =>
                    $"{package.Name} cannot be installed into any version of Visual Studio installed on this machine. " +
                    $"It is likely that your machine only contains a preview version of Visual Studio " +
                    $"that is not supported by the current version of PostSharp. " +
                    $"If you believe it is not the case, please report the issue to {InstallerIssueUrl}.",
                ErrorCodes.BlockingProcesses =>
                    $"Some applications are preventing {package.Name} from being configured. " +
                    $"Close Visual Studio and start the installer again after a minute. " +
                    $"You can find the list of blocking applications in most recent %temp%\\*VSIXInstaller_*.log file.",
                _ => 
                    $"VsixInstaller.exe failed with exit code {exitCode} ({Enum.GetName(typeof(ErrorCodes), exitCode) ?? "unknown value"}). " +
                    $"To get help, {helpMessage}",
            };
            #pragma warning restore format
        }
    }
}
