/*
 * Runs removal of compiled images for one version as a one-step wizard. GetParts wraps a single
 * task in a progress part. The task launches the command-line program with an uninstall argument
 * and the version, then waits asynchronously for it to exit. A launch exception, a null process or
 * a nonzero exit code becomes a UserException. The constructor's version string reaches both the
 * task's caption and the command-line argument unchanged.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using PostSharp.Settings.Wizard;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.CompiledImages
{
    internal sealed class UninstallCompiledImagesProcess : IWizardProcess
    {
        private readonly string _version;

        public UninstallCompiledImagesProcess(string version)
        {
            _version = version;
        }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            // Only one task is queued, so the wizard gets exactly one part.
            IWizardPart part = new ProgressProcess(new[] { new UninstallCompiledImagesTask(_version) }, true, true).ToWizardPart(controller);
            return new[] { part };
        }

        [Immutable]
        private class UninstallCompiledImagesTask : IProgressTask
        {
            private readonly string _version;

            public UninstallCompiledImagesTask(string version)
            {
                _version = version;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Caption
            {
                get
                {
                    // For example, version "6.0" yields "Uninstalling compiled images for
                    // PostSharp 6.0".
                    return string.Format("Uninstalling compiled images for PostSharp {0}", this._version);
                }
            }

            public bool IsLongRunning
            {
                get
                {
                    return true;
                }
            }

            public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                Process uninstallProcess;

                try
                {
                    // The argument is built by concatenation, so version "6.0" gives
                    // "/UnInstallCompiledImages 6.0".
                    uninstallProcess =
                        UserSettings.StartCliProgram("/UnInstallCompiledImages " + this._version, true, false,
                            false);
                }
                catch (Exception e)
                {
                    // The original exception is kept as the inner exception, and its message is
                    // appended.
                    throw new UserException("Failed to run uninstallation process: " + e.Message, e);
                }

                // A null process is reported as a launch failure with no inner exception.
                if (uninstallProcess == null)
                {
                    throw new UserException("Failed to run uninstallation process.");
                }

                await ProcessExtensions.WaitForExitAsync(uninstallProcess, cancellationToken);

                // Any nonzero exit code counts as failure, and the code is read only after the
                // wait completes.
                if (uninstallProcess.ExitCode != 0)
                {
                    throw new UserException("Uninstallation process failed to uninstall compiled images");
                }
            }
        }
    }
}
