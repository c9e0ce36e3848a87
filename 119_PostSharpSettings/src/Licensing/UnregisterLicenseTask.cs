/*
 * Removes one license configuration as a progress task. The caption describes the license, and
 * execution either closes evaluation mode or unregisters the license string through the
 * configuration's manager, then asks the manager to close processes.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using PostSharp.Serialization;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard.Progress;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    internal sealed class UnregisterLicenseTask : IProgressTask
    {
        [Reference]
        private readonly ILicenseConfiguration license;

        public UnregisterLicenseTask(ILicenseConfiguration license)
        {
            this.license = license;
        }

        public string Caption
        {
            get
            {
                // A license server URL is checked first, so its caption shows the raw license
                // string even when a parsed License is also present.
                if (this.license.IsLicenseServerUrl)
                {
                    return "Uninstall license server url '" + this.license.LicenseString + "'.";
                }
                else if (this.license.License != null)
                {
                    return "Uninstall license '" + this.license.License.Description + "'.";
                }
                else
                {
                    return "Uninstall license";
                }
            }
        }

        public bool IsLongRunning => true;

        public Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            ILicense license = this.license.License;
            // Only an evaluation license with id 0 closes evaluation mode; any other case,
            // including a null License, unregisters by the license string.
            if (license != null && license.IsEvaluationLicense && license.LicenseId == 0)
            {
                this.license.Manager.CloseEvaluationMode();
            }
            else
            {
                this.license.Manager.UnregisterLicense(this.license.LicenseString);
            }

            // Runs after either branch, so processes are closed in both cases.
            this.license.Manager.CloseProcesses();

            // Nothing is awaited, so the returned task is already complete.
            return Task.CompletedTask;
        }
    }
}
