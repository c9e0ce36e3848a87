/*
 * Uninstalls the compiled images of one version by running a separate program as a single wizard
 * progress step. The process builds a wizard with one part whose progress process runs one task.
 * The task starts the user program with an uninstall switch and the version, waits for it to exit,
 * and reports a failed start or a nonzero exit code as a UserException.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PostSharp.HQ.CompiledImages.Properties;
using PostSharp.HQ.PackageManagement;
using PostSharp.HQ.Properties;
using PostSharp.HQ.PseudoInstaller;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Host.Messaging;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using PostSharp.HQ.Utilities;

namespace PostSharp.HQ.CompiledImages
{
    internal sealed class UninstallCompiledImagesProcess : IWizardProcess
    {
        private readonly string version;

        public UninstallCompiledImagesProcess(string version)
        {
            this.version = version;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            // The returned array holds exactly one part, wrapping a progress process with a single
            // uninstall task.
            return new IWizardPart[]
            {
                new ProgressProcess( new[] { new UninstallCompiledImagesTask( version ) }, true, true ).ToWizardPart( controller ),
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

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string Caption
                => $"Uninstalling compiled images for PostSharp {this.version}";
            public bool IsLongRunning => true;

            /// <summary>
            /// The argument joins the switch and the version with a space, so version "6.0" gives
            /// "/UnInstallCompiledImagesImpl 6.0".
            /// </summary>
            public async Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
            {
                // Start process.
                var process = UserSettings.StartUserProgram( $"/UnInstallCompiledImagesImpl {this.version}", true );
                // A null process means the program could not be started, so there is no exit code
                // to check.
                if ( process == null )
                    throw new UserException( "Failed to run installation process" );

                // The cancellation token is passed only to this wait.
                await process.WaitForExitAsync( cancellationToken );

                // Only exit code zero counts as success.
                if ( process.ExitCode != 0 )
                    throw new UserException( "Uninstallation process failed to uninstall compiled images" );
            }
        }
    }
}
