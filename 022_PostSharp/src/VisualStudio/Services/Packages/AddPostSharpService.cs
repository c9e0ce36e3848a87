/*
 * Lets Visual Studio code check whether the PostSharp package is in a project and install it
 * through a modal wizard if it is not. The EnvDTE Project overloads look the project up in the
 * workspace's current solution and hand the resulting PsProjectInfo to the matching overload. A
 * project the solution does not know is reported as not installed, and adding to it does nothing.
 * The injected package service does every package check and install.
 */
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using Window = System.Windows.Window;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    [Export( typeof(IAddPostSharpInteropService) )]
    public class AddPostSharpService : IAddPostSharpService, IAddPostSharpInteropService
    {
        private IPackageService packageService;
        private IPostSharpWorkspace postSharpWorkspace;

        [Reference]
        private IPackageService PackageService
        {
            get => this.packageService;
            set => this.packageService = value;
        }

        [Reference]
        private IPostSharpWorkspace PostSharpWorkspace
        {
            get => this.postSharpWorkspace;
            set => this.postSharpWorkspace = value;
        }

        public async Task AddPostSharpAsync( [Required] Project project, CancellationToken cancellationToken )
        {
            var solution = await this.PostSharpWorkspace.GetSolutionAsync( cancellationToken );
            var psProject = solution.Projects[project];

            // A null lookup means the solution does not track this project, so no install is
            // attempted.
            if ( psProject != null )
            {
                await this.AddPostSharpAsync( psProject, cancellationToken );
            }
        }

        public async Task AddPostSharpAsync( [Required] PsProjectInfo project, CancellationToken cancellationToken )
        {
            // The wizard opens only when the package is missing, so repeat calls on a project that
            // already has it show nothing.
            if ( !await this.PackageService.IsPackageInstalledAsync( project, DependencySpec.NewPostSharpPackage, cancellationToken ) )
            {

                // The same install process drives both the progress wrapper and the wizard window.
                var innerProcess = new InstallPackageProcess( DependencySpec.NewPostSharpPackage, project, this.PackageService );
                var process = new Settings.Wizard.Progress.ProgressProcess( innerProcess, true, true );

                var window = new VsWizardWindow( innerProcess, process );
                ((Window) window).Title = "Install PostSharp Package";
                // ShowModal blocks until the wizard closes, and the task completes without
                // reporting whether the install succeeded.
                window.ShowModal();
            }
        }

        public async Task<bool> IsPostSharpInstalledAsync( [Required] Project project, CancellationToken cancellationToken )
        {
            var solution = await this.PostSharpWorkspace.GetSolutionAsync( cancellationToken );
            var psProject = solution.Projects[project];

            if ( psProject == null )
            {
                return false;
            }

            return await this.IsPostSharpInstalledAsync( psProject, cancellationToken );
        }

        public Task<bool> IsPostSharpInstalledAsync( [Required] PsProjectInfo project, CancellationToken cancellationToken )
        {
            // Returns the service's task directly rather than awaiting it, so callers get the same
            // result with no extra async state machine.
            return this.PackageService.IsPackageInstalledAsync( project, DependencySpec.NewPostSharpPackage, cancellationToken );
        }
    }
}
