/*
 * Installs NuGet packages into Visual Studio projects and checks whether they are installed,
 * working through the first imported adapter that reports itself available. That adapter and the
 * "NuGet missing" flag are each resolved once, lazily, and shared by every call. An install with a
 * wait dialog wraps the work in a progress task shown in a modal wizard window. That task calls
 * back into InstallPackageAsync without the dialog, which skips installed packages, requires a
 * saved solution and hands off to the adapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EnvDTE;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [Export( typeof ( INuGetService ) )]
    [Immutable]
    sealed class NuGetService : INuGetService
    {
        public const string NuGetUnavailableMessage = "NuGet Package Manager 2.2 or later must be installed.";

        [Reference]
        private readonly IEnumerable<INugetAdapter> nugetAdapters;
        [Reference]
        private readonly Lazy<INugetAdapter> currentNugetAdapter;
        [Reference]
        private readonly Lazy<bool> nugetMissing;
     
        private void CheckNugetAvailable()
        {
          // Reading this flag is what first triggers the adapter search, so any public query may
          // be the one that runs it.
          if(nugetMissing.Value)
          {
            throw new UserException( NuGetUnavailableMessage );
          }
        }

        private static void CheckSolutionSaved( Project project )
        {
          var solution = project.DTE.Solution;
          // A solution that has never been saved has no file name yet, which is how an unsaved
          // solution is detected.
          var solutionIsNotSaved = string.IsNullOrEmpty( solution.FileName );
          if(solutionIsNotSaved)
          {
            throw new SolutionNotSavedException();
          }
        }

        public IProgressTask CreateInstallPackageTask( Project project, DependencySpec package )
        {
          return new InstallPackageTask( project, package, this );
        }

        public Task InstallPackageAsync( [ Required ] Project project, [ Required ] DependencySpec package, bool displayWaitDialog, CancellationToken cancellationToken )
        {
          if(displayWaitDialog)
          {
            // Availability is checked before IsPackageInstalled because that method throws a
            // UserException when NuGet is missing; this path shows an error page instead.
            if(IsServiceAvailable)
            {
              if(IsPackageInstalled( project, package ))
              {
                return Task.FromResult( true );
              }

              var installProcess = new ProgressProcess( new ProgressTaskCollection( new InstallPackageTask( project, package, this ) ), true, true );
              var window  = new VsWizardWindow( installProcess ) {Title = "Add NuGet package" };
              window.ShowModal();

              // The returned task is already complete; the real work ran inside the modal window
              // before it closed.
              return Task.FromResult( true );
            }

            var process = new BasicWizardProcess( new ErrorPage( null, NuGetUnavailableMessage ) );
            var errorWindow  = new VsWizardWindow( process ) {Title = "Add NuGet package" };
            errorWindow.ShowModal();

            return Task.FromResult( true );
          }
          // Without the dialog, a missing NuGet surfaces as the UserException thrown from
          // IsPackageInstalled.
          if(IsPackageInstalled( project, package ))
          {
            return Task.FromResult( true );
          }

          CheckSolutionSaved( project );
          return currentNugetAdapter.Value.InstallPackage( project, package, default (CancellationToken) );
        }

        public Version GetPackageCurrentVersion( Project project, DependencySpec package )
        {
          CheckNugetAvailable();
          // Yields null when no matching package element exists, otherwise the MinVersion of the
          // matching entry.
          return PackagesConfigHelpers.ProcessPackageElements( project, package, null, spec => spec.MinVersion );
        }

        public bool IsPackageInstalled( Project project, DependencySpec package )
        {
          CheckNugetAvailable();
          // False is the fallback when no element matches; any match yields true.
          return PackagesConfigHelpers.ProcessPackageElements( project, package, false, e => true );
        }

        public bool IsServiceAvailable
        {
          get { return !nugetMissing.Value; }
        }

        [ImportingConstructor]
        protected NuGetService( [ImportMany] IEnumerable<INugetAdapter> nugetAdapters )
        {
          this.nugetAdapters = nugetAdapters;
          // Adapters are tried in import order and the first available one wins; null means none
          // is available. ExecutionAndPublication ensures the IsAvailable checks run only once
          // even under concurrent first access.
          currentNugetAdapter = new Lazy<INugetAdapter>( () => nugetAdapters.FirstOrDefault( adapter => adapter.IsAvailable() ), LazyThreadSafetyMode.ExecutionAndPublication );
          nugetMissing = new Lazy<bool>( () => currentNugetAdapter.Value == null, LazyThreadSafetyMode.ExecutionAndPublication );
        }

        [Immutable]
        private sealed class InstallPackageTask : IProgressTask
        {
          [Reference]
          private readonly Project project;
          [Reference]
          private readonly DependencySpec package;
          [Reference]
          private readonly INuGetService nuGetService;

          public InstallPackageTask( Project project, DependencySpec package, INuGetService nuGetService )
          {
            this.project = project;
            this.package = package;
            this.nuGetService = nuGetService;
          }

          public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
          {
            // Passing false prevents the task from opening another wait dialog and recursing into
            // itself.
            return nuGetService.InstallPackageAsync( project, package, false, cancellationToken );
          }

          private string FormattedMaxVersion
          {
            get { return package.MaxVersion != null ? " " + package.MaxVersion.ToString( 3 ) : string.Empty; }
          }

          public string Caption
          {
            get { return string.Format( "Install package {0}{1} to project {2}.", package.Name, FormattedMaxVersion, project.Name ); }
          }

          public bool IsLongRunning
          {
            get { return true; }
          }

          /// <summary>
          /// All fields are readonly, so no property ever changes and subscribers are simply
          /// ignored.
          /// </summary>
          event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
          {
            add { }
            remove { }
          }
        }
    }
}
