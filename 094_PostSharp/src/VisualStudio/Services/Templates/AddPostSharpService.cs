/*
 * Adds the package described by DependencySpec.NewPostSharpPackage to a Visual Studio project,
 * unless it is already installed. The class is exported through MEF as IAddPostSharpService, and
 * its package and options services come from the importing constructor. AddPostSharp reads the
 * solution directory from the global DTE service. It hands that directory, the project and both
 * services to an InstallPackageProcess, wraps that process in a ProgressProcess, and runs both in
 * a modal wizard window. IsPostSharpInstalled makes the same installed check on its own.
 */
#region Using Directives

using System;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using ProgressProcess = PostSharp.Settings.Wizard.Progress.ProgressProcess;
using PostSharp.VisualStudio.Utils;


#endregion

namespace PostSharp.VisualStudio.Services.Templates
{
  [Immutable]
  [Export(typeof(IAddPostSharpService))]
  public class AddPostSharpService : IAddPostSharpService
  {
    /// <summary>
    /// Injected once in the constructor and never reassigned. The class keeps no other state.
    /// </summary>
    [Reference]
    private readonly IOptionsService optionsService;

    [Reference]
    private readonly IPackageService packageService;

    [ImportingConstructor]
    public AddPostSharpService( [NotNull] IPackageService packageService, [NotNull] IOptionsService optionsService )
    {
      this.packageService = packageService;
      this.optionsService = optionsService;
    }

    public void AddPostSharp( Project project )
    {
      // Returns before any UI is created, so a project that already has the package never sees the
      // wizard.
      if ( this.packageService.IsPackageInstalled( project, DependencySpec.NewPostSharpPackage ) )
      {
        return;
      }

      // The solution directory stays null when the DTE service or its Solution is unavailable. The
      // install process is still created in that case and receives the null.
      DTE dte = ServiceProvider.GlobalProvider.GetService( typeof(SDTE) ) as DTE;
      string solutionDirectory = null;
      if ( dte != null )
      {
        if ( dte.Solution != null )
        {
          solutionDirectory = dte.Solution.GetDirectorySafe();
        }
      }

      InstallPackageProcess installPackageProcess = new InstallPackageProcess( DependencySpec.NewPostSharpPackage,
                                                                               project,
                                                                               this.packageService,
                                                                               this.optionsService,
                                                                               solutionDirectory );

      ProgressProcess progressProcess = new ProgressProcess( installPackageProcess, true, true );
      VsWizardWindow window = new VsWizardWindow( installPackageProcess, progressProcess );
      window.Title = @"Install PostSharp Package";

      // Blocks the caller until the wizard window is closed, so AddPostSharp returns only after
      // the install dialog ends.
      window.ShowModal();
    }

    /// <summary>
    /// Uses the same package check as AddPostSharp's early return.
    /// </summary>
    public bool IsPostSharpInstalled( Project project )
    {
      return this.packageService.IsPackageInstalled( project, DependencySpec.NewPostSharpPackage );
    }
  }
}
