/*
 * Represents a VSX install step for a Visual Studio instance that cannot take the package: it
 * reports itself disabled, is flagged not to install, and executing it does nothing. Its caption
 * and reason come from the wrapped ineligible instance.
 */
using PostSharp.Patterns.Model;
using PostSharp.Settings.Vsx.Installation;
using PostSharp.Settings.Wizard.Progress;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Vsx
{
    class DisabledInstallVsxTask : BaseInstallVsxTask, IProgressTask
    {
        [Reference]
        private readonly IneligibleInstallationInstance ineligibleVsxPackage;

        internal DisabledInstallVsxTask( IneligibleInstallationInstance ineligibleVsxPackage )
        {
            this.ineligibleVsxPackage = ineligibleVsxPackage;

            // Flagged here so the task is excluded from installing from the start.
            this.DoNotInstall = true;
        }

        public string Caption => this.ineligibleVsxPackage.VisualStudioInstance.DisplayName;

        public bool IsLongRunning { get; }

        public Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // An already completed task, so awaiting it returns at once.
            return Task.CompletedTask;
        }

        public override bool Enabled => false;

        public string Reason => this.ineligibleVsxPackage.Reason;
    }


}
