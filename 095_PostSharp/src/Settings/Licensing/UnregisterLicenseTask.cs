/*
 * Removes a configured license as a long-running progress task. Execute takes one of three paths.
 * An evaluation license with id 0 closes evaluation mode. An all-users registry license is
 * unregistered in-process for admins, and otherwise through a separate CLI program. Any other
 * license is unregistered directly. When no path throws, Execute ends by closing PostSharp
 * processes. Caption builds display text from the license or server URL.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    internal sealed class UnregisterLicenseTask : IProgressTask
    {
        public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // This check comes before the source check, so an evaluation license with id 0 takes
            // this path even when it is stored in the all-users registry.
            if (this.license.License != null && this.license.License.IsEvaluationLicense() &&
                this.license.License.LicenseId == 0)
            {
                // When removing the eval license (which has id 0) directly, PS4 is not able to do it
                // because it can't close the eval mode. Hence we need to use the helper here.
                LicenseRegistrationHelper.CloseEvaluationMode();
            }
            else if (this.license.Source == LicenseSource.AllUsersRegistry)
            {
                // Non-admin users skip the in-process attempt and go straight to the CLI program.
                var useProcortess = !PrivilegesHelpers.IsUserAnAdmin();

                if (!useProcortess)
                {
                    try
                    {
                        LicenseRegistrationHelper.UnregisterLicense(this.license.LicenseString, true);
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
                    {
                        // A security or access failure in-process falls back to the CLI path
                        // instead of failing the task.
                        useProcortess = true;
                    }
                }

                if (useProcortess)
                {
                    Process process;
                    
                    try
                    {
                        // Embedded double quotes are backslash-escaped so the license string stays
                        // one quoted argument; a null string becomes an empty argument.
                        var licenseArgument = (this.license.LicenseString ?? "").Replace("\"", "\\\"");
                        process = UserSettings.StartCliProgram("/unregister-all \"" + licenseArgument + "\"", true, false);
                    }
                    catch (Exception ex)
                    {
                        TraceUtility.TraceError(ex.ToString());
                        throw new UserException("Could not register the license for all users: " + ex.Message, ex);
                    }

                    // A null process from the launcher is treated as a failure.
                    if (process == null)
                        throw new UserException("Could not register the license for all users.");

                    // The wait honours the cancellation token; the exit code is read only after
                    // exit, and any nonzero code throws.
                    await process.WaitForExitAsync(cancellationToken);

                    if (process.ExitCode != 0)
                        throw new UserException(string.Format(
                            "Could not register the license for all users: the elevated process exited with code {0}.",
                            process.ExitCode));
                }
            }
            else
            {
                LicenseRegistrationHelper.UnregisterLicense(this.license.LicenseString);
            }

            // Reached only when no branch above threw.
            LicenseRegistrationHelper.ClosePostSharpProcesses();
        }

        #region Non-interesting code
        [Reference] private readonly LicenseConfiguration license;

        public UnregisterLicenseTask(LicenseConfiguration license)
        {
            this.license = license;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Captions

        public string Caption
        {
            get
            {
                if (this.license.IsLicenseServerUrl)
                {
                    return "Uninstall license server url '" + this.license.LicenseString + "'.";
                }
                else
                {
                    // With no parsed license, the caption falls back to generic text.
                    return this.license.License != null
                        ? "Uninstall license '" + this.license.License.GetProductName(false) + "'."
                        : "Uninstall license";
                }
            }
        }

        #endregion

        public bool IsLongRunning => true;
        #endregion
    }
}
