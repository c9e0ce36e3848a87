/*
 * Exposes NuGet package operations to the rest of the extension: checking whether a package is
 * present in a project, resolving its version bound, and installing it, either directly or wrapped
 * in a progress task. The working NuGet adapter is chosen lazily on first use from all imported
 * adapters. The "missing" flag is derived from that same lazy choice, so the selection runs once
 * per service instance. IsPackageInstalled and InstallPackageAsync throw a UserException when no
 * adapter was usable, and installing also requires a saved solution. InstallPackageTask wraps one
 * install and resolves the package's version bound when it is constructed.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Services.Configuration;
using Constants = PostSharp.VisualStudio.Services.Wizard.Constants;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Export( typeof ( INuGetService ) )]
    [Synchronized]
    internal sealed class NuGetService : INuGetService
    {
        [Reference] private readonly Lazy<INugetAdapter> currentNugetAdapter;
        /// <summary>
        /// Written only when no adapter was selected and at least one adapter threw while loading;
        /// it then holds the innermost message from the last adapter that threw.
        /// </summary>
        private string initializationErrorMessage;
        [Reference] private readonly IEnumerable<Lazy<INugetAdapter>> nugetAdapters;
        [Reference] private readonly Lazy<bool> nugetMissing;
        [Reference] private readonly PostSharpVersionResolver versionResolver;
        [Reference] private readonly IOptionsService optionsService;
        [Reference] private readonly SVsServiceProvider serviceProvider;

        public string NuGetUnavailableMessage
        {
            get
            {
                // Falls back to the generic install hint when no load error was recorded, for
                // example when every adapter loaded but reported itself unavailable.
                return !string.IsNullOrEmpty( this.initializationErrorMessage )
                       ? $"Unable to initialize NuGet Package Manager extension: {this.initializationErrorMessage}"
                       : "NuGet Package Manager extension must be installed.";
            }
        }

        /// <summary>
        /// Tries adapters in import order and returns the first one that loads and reports
        /// IsAvailable. Returns null when none qualifies, which is what makes nugetMissing true.
        /// </summary>
        private INugetAdapter InitializeCurrentAdapter()
        {
            DTE2 dte2 = (DTE2) this.serviceProvider.GetServiceChecked( typeof ( SDTE ) );

            INugetAdapter currentAdapter = null;
            string initializationErrorMessage = null;
            foreach ( Lazy<INugetAdapter> nugetAdapter in this.nugetAdapters )
            {
                INugetAdapter adapter;
                try
                {
                    adapter = nugetAdapter.Value;
                }
                catch ( Exception e )
                {
                    // Construction failures can arrive wrapped in outer exceptions, so the chain
                    // is unwound to the innermost one, whose message names the root cause.
                    while ( e.InnerException != null )
                    {
                        e = e.InnerException;
                    }

                    initializationErrorMessage = e.Message;
                    // A failing adapter does not stop the search; the next imported adapter is
                    // tried.
                    continue;
                }

                if ( adapter != null && adapter.IsAvailable() )
                {
                    currentAdapter = adapter;
                    initializationErrorMessage = null;
                    break;
                }
            }

            // The error is published only when nothing usable was found, so a later successful
            // adapter hides earlier load failures.
            if ( currentAdapter == null && initializationErrorMessage != null )
            {
                this.initializationErrorMessage = initializationErrorMessage;
            }

            return currentAdapter;
        }

        public DependencySpec ResolvePackage( [Required] DependencySpec package, [Required] Project project, bool includeMaxVersion )
        {
            Version version = this.versionResolver.ResolveVersion( package, project );
            // When the resolver yields no version, the package spec is returned unchanged, with no
            // maximum version added.
            return version != null ? package.WithMaxVersion( version, includeMaxVersion ) : package;
        }

        public IProgressTask CreateInstallPackageTask( Project project, DependencySpec package )
        {
            return new InstallPackageTask( project, package, this );
        }

        public Task InstallPackageAsync( [Required] Project project, [Required] DependencySpec package, CancellationToken cancellationToken )
        {
            // An already installed package completes immediately, without the saved-solution
            // check. IsPackageInstalled throws first if NuGet is missing.
            if ( !this.IsPackageInstalled( project, package ) )
            {
                CheckSolutionSaved( project );
                return this.currentNugetAdapter.Value.InstallPackage( project, package, default( CancellationToken ) );
            }
            else
            {
                return Task.FromResult( true );
            }
        }

        public bool IsPackageInstalled( Project project, DependencySpec package )
        {
            CheckNugetAvailable();

            // Projects with a packages.config are checked by scanning its package elements with a
            // predicate that accepts every match. Other projects ask the adapter by package name
            // only, so the version in the spec is not considered there.
            if ( PackagesConfigHelpers.HasPackagesConfig( project ) )
            {
                return PackagesConfigHelpers.ProcessPackageElements( project, package, false, ( e ) => true );
            }
            else
            {
                return this.currentNugetAdapter.Value.IsPackageInstalled( project, package.Name );
            }
        }

        public bool IsServiceAvailable => !this.nugetMissing.Value;

        /// <summary>
        ///     Checks if NuGet is installed.
        /// </summary>
        public void Initialize()
        {
            TraceUtility.TraceInformation( "Initializing PackageService" );

            // Forces adapter selection at startup and only traces the outcome; an unavailable
            // NuGet is not an error here.
            if ( this.currentNugetAdapter.Value != null && this.currentNugetAdapter.Value.IsAvailable() )
            {
                TraceUtility.TraceInformation( "NuGetService is available" );
            }
            else
            {
                TraceUtility.TraceWarning( "NuGetService is NOT available" );
            }
        }

        private void CheckNugetAvailable()
        {
            if ( this.nugetMissing.Value )
            {
                throw new UserException( this.NuGetUnavailableMessage );
            }
        }

        private static void CheckSolutionSaved( Project project )
        {
            // An empty solution file name marks a solution that has never been saved.
            if ( string.IsNullOrEmpty( project.DTE.Solution.FileName ) )
            {
                throw new SolutionNotSavedException();
            }
        }

        [ImportingConstructor]
        protected NuGetService(
            SVsServiceProvider serviceProvider,
            [ImportMany] IEnumerable<Lazy<INugetAdapter>> nugetAdapters,
            [Required] PostSharpVersionResolver versionResolver,
            [Required] IOptionsService optionsService )
        {
            this.nugetAdapters = nugetAdapters;
            this.versionResolver = versionResolver;
            this.optionsService = optionsService;
            this.serviceProvider = serviceProvider;
            // ExecutionAndPublication makes concurrent first accesses share a single run of the
            // selection.
            this.currentNugetAdapter = new Lazy<INugetAdapter>( this.InitializeCurrentAdapter, LazyThreadSafetyMode.ExecutionAndPublication );
            // Reading the adapter here triggers selection, so checking availability and using the
            // adapter can never disagree.
            this.nugetMissing = new Lazy<bool>( () => this.currentNugetAdapter.Value == null, LazyThreadSafetyMode.ExecutionAndPublication );
        }

        [Immutable]
        private class InstallPackageTask : IProgressTask, ISummaryLinksProvider
        {
            [Reference] private readonly DependencySpec package;
            [Reference] private readonly NuGetService nuGetService;
            [Reference] private readonly Project project;

            public InstallPackageTask( [Required] Project project, [Required] DependencySpec package, [Required] NuGetService nuGetService )
            {
                this.project = project;
                // The max version is resolved once, here, with includeMaxVersion set, so Caption
                // and Execute use the same resolved spec.
                this.package = nuGetService.ResolvePackage( package, project, true );
                this.nuGetService = nuGetService;
            }

            #region IProgressTask Members

            public event PropertyChangedEventHandler PropertyChanged;

            public string Caption
                => $"Install NuGet package {this.package.Name}{this.package.FormatMaxVersion( 3 )} to project {this.project.Name}.";

            public bool IsLongRunning => true;

            public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
            {
                MetricsUtilities.ReportFeatureUsage( "Package.NuGetInstall" );
                // Goes through the service so the already-installed check and the NuGet
                // availability check still apply.
                return this.nuGetService.InstallPackageAsync( this.project, this.package, cancellationToken );
            }

            #endregion

            #region ISummaryLinksProvider Members

            public IEnumerable<SummaryLink> GetLinks()
            {
                // Offered in the wizard summary as an alternative path for users who cannot
                // install through NuGet.
                yield return new SummaryDocumentationArticleLink( "Learn how to use PostSharp without NuGet.", "install-without-nuget" );
            }

            
            #endregion
        }
    }
}
