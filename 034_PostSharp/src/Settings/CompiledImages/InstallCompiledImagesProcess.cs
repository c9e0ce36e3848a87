/*
 * Offers compiled-image installation as a wizard step and, once chosen, runs it as a progress task
 * that launches a command-line program. GetPartsAsync supplies one action page that receives this
 * instance. MarkForExecute sets a flag and then advances the wizard. GetTasksAsync reads that flag
 * later, yielding one long-running task when it is set and an empty sequence otherwise.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Resources;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Settings.Wizard.Utilities;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Settings.Model;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.CompiledImages
{
    [ThreadAffine]
    internal sealed class InstallCompiledImagesProcess : IProgressProcess
    {
        private readonly bool disableBackButton;
        private bool markedForExecute;

        public InstallCompiledImagesProcess( bool disableBackButton = false )
        {
            this.disableBackButton = disableBackButton;
        }

        /// <summary>
        /// Reads the static field set at the bottom of the class, so the value has three
        /// components, such as "6.7.7".
        /// </summary>
        public string TargetPostSharpVersion { get; } = postSharpVersion;

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            return Task.FromResult<IWizardPart[]>( new[] { new CompiledImagesActionPage( controller, this, this.disableBackButton ) } );
        }

        public Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            IEnumerable<IProgressTask> tasks;
            // Without a prior MarkForExecute no task is produced, so this process contributes no
            // work.
            if ( this.markedForExecute )
            {
                tasks = new[] { new InstallCompiledImagesTask() };
            }
            else
            {
                tasks = Enumerable.Empty<IProgressTask>();
            }

            return Task.FromResult( tasks );
        }

        public void MarkForExecute( IWizardController controller )
        {
            this.markedForExecute = true;
            // The flag is set before navigating, so a task listing triggered by the move already
            // sees it; the returned task is discarded, not awaited.
            _ = controller.GoToNextPageAsync();
        }

        [Immutable]
        private sealed class InstallCompiledImagesTask : IProgressTask
        {
            public string Caption { get; } = "Installing compiled images for PostSharp " + postSharpVersion;

            public bool IsLongRunning => true;

            public async Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
            {
                Process? installProcess = null;

                try
                {
                    installProcess = UserSettings.StartCliProgram( "/InstallCompiledImages", true, false, false );
                }
                catch ( Exception ex )
                {
                    // Launch failures become a UserException that keeps the original message and
                    // the inner exception.
                    throw new UserException( "Failed to run installation process: " + ex.Message, ex );
                }

                if ( installProcess == null )
                {
                    throw new UserException( "Failed to run installation process." );
                }
                
                // Cancellation ends the wait with an exception, so the exit code below is never
                // read.
                await installProcess.WaitForExitAsync( cancellationToken );

                var code = installProcess.ExitCode;
                if ( code != 0 )
                {
                    throw new UserException( "Installation process failed to install compiled images. Process failed with code: " + code );
                }
            }
        }

        private static readonly string postSharpVersion = System.Version.Parse( "6.7.7.0" ).ToString( 3 );
    }
}
