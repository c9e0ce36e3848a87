/*
 * A progress step that saves the given install options through the package service on a background
 * task, with a caption that names the solution's configuration file when a solution is open. The
 * caption is fixed when the object is built, so it reflects the solution open at that moment.
 */
using System.ComponentModel;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    internal sealed class SaveInstallPackageConfigurationTask : IProgressTask
    {
        [Reference]
        private readonly InstallPackageOptions options;

        [Reference]
        private readonly IPackageService packageService;

        public SaveInstallPackageConfigurationTask(InstallPackageOptions options, IPackageService packageService)
        {
            this.options = options;
            this.packageService = packageService;

            // The global provider may return no DTE, or a DTE with no solution, so both are
            // checked before building the specific caption.
            var dte = (EnvDTE80.DTE2) ServiceProvider.GlobalProvider.GetService(typeof(SDTE));
            if (dte != null && dte.Solution != null)
            {
                this.Caption = string.Format("Save installation options to {0}.", ProjectDocument.GetConfigurationFileName(dte.Solution));
            }
            else
            {
                this.Caption = "Save installation options";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // The token is only passed to Task.Run, so cancellation stops the work only if it
            // comes before the task starts.
            return Task.Run(() =>
                                {
                                    // Usage is reported before saving, so it is counted even when
                                    // the save throws.
                                    MetricsUtilities.ReportFeatureUsage( "Package.SaveInstallPackageConfiguration");
                                    this.packageService.SaveInstallPackageOptions(this.options);
                                }, cancellationToken);
        }

        public string Caption { get; private set; }

        public bool IsLongRunning { get { return false; }}
    }
}
