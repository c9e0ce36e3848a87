/*
 * Runs a wizard step that offers to install compiled images for a fixed PostSharp version.
 * GetParts supplies one page, which calls MarkForExecute when the user accepts; that sets a flag
 * and advances the wizard. GetTasks then yields the install task only if the flag is set, and
 * otherwise nothing. The task starts a command-line program with the /InstallCompiledImages switch
 * and waits for it without blocking. It turns a launch exception, a null process or a nonzero exit
 * code into a UserException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages
{
    [ThreadAffine]
    internal sealed class InstallCompiledImagesProcess : IProgressProcess
    {
        private readonly static string postSharpVersion;
        private readonly bool disableBackButton;
        /// <summary>
        /// Set only by MarkForExecute and never cleared, so once set, every later GetTasks call
        /// yields a new task.
        /// </summary>
        private bool markedForExecute;

        static InstallCompiledImagesProcess()
        {
            postSharpVersion = Version.Parse("6.1.12.0").ToString(3);
        }

        public InstallCompiledImagesProcess(bool disableBackButton = false)
        {
            this.disableBackButton = disableBackButton;
        }

        public string TargetPostSharpVersion { get; } = postSharpVersion;

        public IWizardPart[] GetParts(IWizardController controller)
        {
            return new IWizardPart[] { new CompiledImagesActionPage(controller, this, disableBackButton) };
        }

        public IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            if (markedForExecute)
            {
                yield return new InstallCompiledImagesTask();
            }
        }

        public void MarkForExecute(IWizardController controller)
        {
            // The flag is set before advancing, so tasks gathered after the page change include
            // the installation.
            this.markedForExecute = true;
            controller.GoToNextPage();
        }

        [Immutable]
        private sealed class InstallCompiledImagesTask : IProgressTask
        {
            public InstallCompiledImagesTask()
            {
                Caption = $"Installing compiled images for PostSharp {postSharpVersion}";
            }

            public string Caption { get; }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = (sender, args) => { };

            public bool IsLongRunning => true;

            public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                Process installProcess;
                try
                {
                    installProcess = UserSettings.StartCliProgram("/InstallCompiledImages", true, false, false);
                }
                catch (Exception exception)
                {
                    throw new UserException($"Failed to run installation process: {exception.Message}", exception);
                }

                if (installProcess == null)
                {
                    throw new UserException("Failed to run installation process.");
                }

                // ExitCode can only be read once the process has exited, so this wait must finish
                // first.
                await installProcess.WaitForExitAsync(cancellationToken);

                // Zero means success; any other code fails the task and is reported in the
                // message.
                if (installProcess.ExitCode != 0)
                {
                    throw new UserException($"Installation process failed to install compiled images. Process failed with code: {installProcess.ExitCode}");
                }
            }
        }
    }
}
