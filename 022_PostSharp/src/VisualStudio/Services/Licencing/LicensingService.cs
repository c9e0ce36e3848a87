/*
 * Tracks which PostSharp licenses the current user and solution provide, and exposes whether an
 * evaluation is open and whether a commercial key is installed. Initialization gets the shared
 * user license manager and inspects the user's own licenses. Unless those already grant
 * everything, it then walks every supported project in the solution, reading licenses from each
 * project document and from postsharp.config files in the project directory and each ancestor. The
 * scan methods return false to stop further scanning and true to continue. License changes and
 * solution updates start the scans again, and Refresh clears both flags before starting over.
 */
using NuGet.Frameworks;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.PackageHelper;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Serialization;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Licencing
{
    /// <summary>
    /// The PostSharp reader-writer threading model coordinates access to instance state, and the
    /// NotifyPropertyChanged aspect raises the property change notifications.
    /// </summary>
    [ReaderWriterSynchronized]
    [NotifyPropertyChanged]
    internal sealed class LicensingService : AsyncInitializedObject, ILicensingService
    {
        private IPostSharpWorkspace PostSharpWorkspace { get; set; }

        private SharedUserLicenseManager licenseManager;

        /// <summary>
        /// Computed from the user's licenses in ScanRegistry; when true, ScanSolution and
        /// ScanProject return immediately without reading any project.
        /// </summary>
        private bool registryHasAllFeatures;

        /// <summary>
        /// Used as a set of directories already visited, so an ancestor directory shared by several
        /// projects is read only once; every stored value is 0.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<string, byte> scannedDirectories;

        #region AsyncInitializedObject

        /// <summary>
        /// Initializes the service.
        /// </summary>
        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            // Each later solution update rescans the solution, and directories already recorded
            // are skipped.
            this.PostSharpWorkspace.SolutionUpdated += this.OnSolutionUpdated;

            // Initialize must run before ScanSolution, because the scan relies on licenseManager
            // and registryHasAllFeatures being set.
            this.Initialize();
            this.ScanSolution();

            return Task.CompletedTask;
        }

        #endregion

        private void ScanRegistry()
        {
            this.licenseManager.LoadUserLicenses();
            this.InspectLicenses();
            this.registryHasAllFeatures = this.HasAllFeatures();
        }

        private void OnLicenseChanged( object sender, EventArgs e )
        {
            this.ScanRegistry();
            this.ScanSolution();
        }

        public bool IsEvaluationOpen { get; private set; }

        public void Refresh()
        {
            // InspectLicenses only ever sets these flags to true, so they are cleared here before
            // the licenses are loaded again.
            this.IsEvaluationOpen = false;
            this.IsCommercialLicenseKeyInstalled = false;
            // Detaches from the current manager before Initialize fetches a manager and subscribes
            // again, so OnLicenseChanged is not registered twice.
            licenseManager.Changed -= this.OnLicenseChanged;
            this.Initialize();
            this.ScanSolution();
        }

        private void Initialize()
        {
            LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
            this.licenseManager = LocalUserLicenseManager.Instance.CurrentSharedManager;
            this.licenseManager.LoadUserLicenses();
            this.ScanRegistry();
            // Subscribed last, so a license change reloads the user licenses and then rescans the
            // solution.
            this.licenseManager.Changed += this.OnLicenseChanged;
        }

        private bool ScanSolution()
        {
            if ( this.registryHasAllFeatures )
            {
                return false;
            }

            var solution = this.PostSharpWorkspace.Solution;
            if ( solution == null )
            {
                // With no solution loaded there is nothing to read, and the result still reports
                // that scanning may continue.
                return true;
            }

            foreach ( var project in solution.ProjectTargets )
            {
                // False means either that an evaluation license has been found or that a target
                // was null; in both cases the remaining projects are skipped.
                if ( !this.ScanProject( project ) )
                {
                    return false;
                }
            }

            return true;
        }

        private bool ScanProject( PsProjectTargetInfo project )
        {
            if ( project == null || this.registryHasAllFeatures )
            {
                return false;
            }

            if ( project.IsSupported )
            {
                // Licenses declared in the project file are read first, then postsharp.config
                // files up the directory tree.
                var projectDocument = ProjectDocument.GetInstance( project.Project.DteProject, false );
                if ( projectDocument != null )
                {
                    if ( !this.ScanProjectDocument( projectDocument ) )
                    {
                        return false;
                    }
                }

                if ( !this.ScanDirectory( Path.GetDirectoryName( project.Project.FilePath ) ) )
                {
                    return false;
                }
            }

            return true;
        }

        private bool ScanDirectory( string directory )
        {
            if ( this.scannedDirectories.ContainsKey( directory ) )
            {
                return true;
            }

            // The directory is recorded before anything is read, so it is visited at most once
            // even when its config fails to load.
            this.scannedDirectories.Add( directory, 0 );

            // For a project in C:\src\App this checks C:\src\App\postsharp.config, then recurses
            // to C:\src and C:\, and stops when Path.GetDirectoryName returns null at the root.
            string filePath = Path.Combine( directory, "postsharp.config" );

            if ( File.Exists( filePath ) )
            {
                ProjectDocument postsharpConfig = null;

                try
                {
                    postsharpConfig = ProjectDocument.GetInstance( filePath );
                }
                catch ( Exception ex )
                {
                    // A config that cannot be loaded is traced and skipped, and the walk continues
                    // to the parent.
                    TraceUtility.TraceError( ex.ToString() );
                }

                if ( postsharpConfig != null )
                {
                    // The walk to the parent continues whatever this returns.
                    this.ScanProjectDocument( postsharpConfig );
                }
            }

            var parentDirectory = Path.GetDirectoryName( directory );
            if ( parentDirectory != null )
            {
                if ( !this.ScanDirectory( parentDirectory ) )
                {
                    return false;
                }
            }

            return true;
        }

        private bool ScanProjectDocument( ProjectDocument projectDocument )
        {
            var licences = projectDocument.GetLicenses().ToArray();
            
            // The licenses are added to the manager tagged as coming from configuration, with the
            // document's file name as their origin; then all licenses the manager holds are
            // inspected again.
            this.licenseManager.LoadUserLicenses( licences, LicenseSource.Configuration, projectDocument.FileName, null );
            this.InspectLicenses();

            // Returns true, meaning keep scanning, until an evaluation license has been seen.
            return !this.HasAllFeatures();
        }

        private bool HasAllFeatures()
        {
            // Only an open evaluation counts as having all features; a commercial key does not
            // stop scanning.
            return this.IsEvaluationOpen;
        }

        private void InspectLicenses()
        {
            if ( licenseManager != null && licenseManager.UserLicenses != null )
            {
                foreach ( var license in licenseManager.UserLicenses )
                {
                    if ( license.License != null )
                    {
                        switch ( license.License.LicenseType )
                        {
                            // Essentials licenses set neither flag, evaluation licenses set
                            // IsEvaluationOpen, and every other license type counts as a
                            // commercial key.
                            case LicenseType.Essentials:
                                break;

                            case LicenseType.Evaluation:
                                this.IsEvaluationOpen = true;
                                break;

                            default:
                                this.IsCommercialLicenseKeyInstalled = true;
                                break;
                        }
                    }
                }
            }
        }

        public bool IsCommercialLicenseKeyInstalled { get; private set; }

        private void OnSolutionUpdated( object sender, EventArgs e )
        {
            this.ScanSolution();
        }

        /// <summary>
        /// PropertyChanged event (<see cref="INotifyPropertyChanged"/>).
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged event invocator.
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {
            // When no name is passed, CallerMemberName supplies the name of the calling member.
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
