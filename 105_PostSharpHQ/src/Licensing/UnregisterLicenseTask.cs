/*
 * Removes the license described by a license configuration, as a long-running progress task.
 * Execute takes one of three paths. An evaluation license with id zero closes evaluation mode. An
 * all-users registry entry is removed in-process, or through an elevated copy of this executable
 * when rights are lacking. Any other entry is removed directly as a per-user registration. If no
 * step throws, Execute then closes PostSharp processes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.HQ.Licensing.Properties;
using PostSharp.HQ.UI.Views.Common.FormattedText.Structures;
using PostSharp.HQ.Utilities;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;

namespace PostSharp.HQ.Licensing
{
    [Immutable]
    internal sealed class UnregisterLicenseTask : IProgressTask
    {
        /// <summary>
        /// The task only reads this configuration, through Caption and Execute.
        /// </summary>
        [Reference] private readonly LicenseConfiguration license;

        public UnregisterLicenseTask(LicenseConfiguration license)
        {
            this.license = license;
        }

        public string Caption
        {
            get
            {
                // The server URL check runs first, so such an entry is captioned with its raw
                // license string even when a parsed License also exists. With neither, a generic
                // caption is used.
                if (this.license.IsLicenseServerUrl) return string.Format("Uninstall license server url '{0}'.", this.license.LicenseString);
                if (this.license.License != null) return string.Format("Uninstall license '{0}'.", this.license.License.GetProductName(false));
                return string.Format("Uninstall license");
            }
        }

        public bool IsLongRunning { get { return true; } }

        public event PropertyChangedEventHandler PropertyChanged;

        public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // Only evaluation licenses whose LicenseId is 0 take this branch; other evaluation
            // licenses fall through to the source-based branches below.
            if (this.license.License != null && this.license.License.IsEvaluationLicense() && this.license.License.LicenseId == 0)
            {
                // We need to close evaluation because the "EvaluationLicenseName" registry key is protected by an ACL.
                EvaluationLicenseHelper.CloseEvaluationMode();
            }
            else if (this.license.Source == LicenseSource.AllUsersRegistry)
            {
                // A non-admin user skips the in-process attempt and goes straight to the elevated
                // process.
                bool needsElevation = !IsUserAnAdmin();


                if (!needsElevation)
                {
                    try
                    {
                        // We need to revoke the license for all users because of an ACL on registry keys.
                        LicenseRegistrationHelper.UnregisterLicense(this.license.LicenseString, true, false);
                    }
                    catch (Exception e)
                    {
                        // Only security and access-denied errors switch to elevation; any other
                        // exception is rethrown and fails the task.
                        if (e is SecurityException || e is UnauthorizedAccessException)
                        {
                            // ACL error. We will try with higher privileges.
                            needsElevation = true;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                if (needsElevation)
                {
                    // The elevated child is this same executable, given the unregister switch and
                    // the license string as its command line.
                    var startInfo = new ProcessStartInfo(
                        typeof(Program).Assembly.Location,
                        "/unregister-all " + this.license.LicenseString)
                    {
                        Verb = "runas", // Means that the process should be started elevated.
                        UseShellExecute = true // Required to start a process elevated.
                    };

                    var process = Process.Start(startInfo);
                    await process.WaitForExitAsync(cancellationToken);
                    // A nonzero exit code from the elevated child is reported to the user as a
                    // UserException.
                    if (process.ExitCode != 0)
                    {
                        throw
                            new UserException(
                                string.Format(
                                    "Could not register the license for all users: the elevated process exited with code {0}.",
                                    process.ExitCode));
                    }
                }
            }
            else
            {
                // Per-user sources pass false as the second argument, where the all-users path
                // above passes true.
                LicenseRegistrationHelper.UnregisterLicense(this.license.LicenseString, false, false);
            }

            LicenseRegistrationHelper.ClosePostSharpProcesses();
        }



        /// <summary>
        /// Its result decides whether the in-process all-users removal is tried before elevation.
        /// </summary>
        [DllImport("shell32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool IsUserAnAdmin();

    }

}
