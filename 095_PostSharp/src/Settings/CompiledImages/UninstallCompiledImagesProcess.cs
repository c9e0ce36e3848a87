/*
 * Uninstalls the compiled images for one PostSharp version as a single wizard step. GetPartsAsync
 * wraps the nested task in a ProgressProcess and turns it into the only wizard part. The task
 * starts the command-line program with the version as its argument, waits for it to exit, and
 * reports every failure as a UserException.
 */
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.CompiledImages
{
    internal sealed class UninstallCompiledImagesProcess : IWizardProcess
    {
        /// <summary>
        /// The version is passed unchanged to the task, which uses it both in the caption and in
        /// the command-line argument.
        /// </summary>
        private readonly string version;

        public UninstallCompiledImagesProcess( string version )
        {
            this.version = version;
        }

        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            return new[]
            {
                await new ProgressProcess( new ProgressTaskCollection( new UninstallCompiledImagesTask( this.version ) ), true, true ).ToWizardPartAsync( controller )
            };
        }

        [Immutable]
        private class UninstallCompiledImagesTask : IProgressTask
        {
            private readonly string version;

            public UninstallCompiledImagesTask( string version )
            {
                this.version = version;
            }

            public string Caption => $"Uninstalling compiled images for PostSharp {this.version}";

            public bool IsLongRunning => true;

            public async Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken )
            {
                System.Diagnostics.Process uninstallProcess;

                try
                {
                    uninstallProcess = UserSettings.StartCliProgram( "/UnInstallCompiledImages " + this.version, true, false, false );
                }
                catch ( Exception e )
                {
                    // The original exception is kept as the inner exception, and its message is
                    // appended to the user-facing text.
                    throw new PostSharp.Sdk.UserException( "Failed to run uninstallation process: " + e.Message, e );
                }

                // A null process is also treated as a failure to start.
                if ( uninstallProcess == null )
                {
                    throw new PostSharp.Sdk.UserException( "Failed to run uninstallation process." );
                }

                await uninstallProcess.WaitForExitAsync( cancellationToken );

                // Only exit code zero counts as success, so a code such as 1 raises a
                // UserException.
                if ( uninstallProcess.ExitCode != 0 )
                {
                    throw new PostSharp.Sdk.UserException( "Uninstallation process failed to uninstall compiled images" );
                }
            }
        }
    }
}
