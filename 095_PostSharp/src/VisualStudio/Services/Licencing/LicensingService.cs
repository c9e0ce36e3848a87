using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Utils;
using Process = System.Diagnostics.Process;
using Project = EnvDTE.Project;
using Solution = EnvDTE.Solution;

namespace PostSharp.VisualStudio.Services.Licencing
{
    /// <summary>
    /// Manages licensing in Visual Studio.
    /// Notifies when an Eval licence is in use anywhere (licence file, postsharp.config).
    /// </summary>
    [Export( typeof(IPackageExtensionService) )]
    [Export( typeof(ILicensingService) )]
    [NotifyPropertyChanged]
    [Synchronized]
    sealed class LicensingService : ILicensingService, IVsSolutionEvents
    {
        [Reference]
        private IVsSolution solutionService;
        [Reference]
        private DTE dte;
        private uint adviseSolutionEventsCookies;
        [Reference]
        private SharedUserLicenseManager licenseManager = new SharedUserLicenseManager();
        
        /// <summary>
        /// Gets a value indicating whether the IDE is in evaluation mode.
        /// </summary>
        public bool IsEvaluation { get; private set; }
        
        /// <summary>
        /// Caches the fact that a global licence (user licence or built-in registry) has all licences.
        /// </summary>
        private bool registryHasAllFeatures;
        
        
        /// <summary>
        /// Directories already scanned for licences, compared without regard to case.
        /// </summary>
        [Reference]
        private readonly HashSet<string> scannedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public LicensingService()
        {
            this.Initialize();
        }

        private void ScanRegistry()
        {
            this.licenseManager.LoadUserLicenses();
            this.InspectLicenses();
            this.registryHasAllFeatures = this.HasAllFeatures();
        }
                
        /// <summary>
        /// Invoked when the SharedLicenseManager changes.
        /// </summary>
        private void OnLicenseChanged( object sender, EventArgs e )
        {
            this.ScanRegistry();
            this.ScanSolution();
        }

        /// <summary>
        /// Re-evaluates the licence.
        /// </summary>
        public void Refresh()
        {
            this.IsEvaluation = false;
            this.licenseManager.Changed -= this.OnLicenseChanged;
            this.Initialize();
            this.ScanSolution();
        }

        private void Initialize()
        {
            this.licenseManager = new SharedUserLicenseManager();
            this.licenseManager.LoadUserLicenses();
            this.ScanRegistry();
            this.licenseManager.Changed += this.OnLicenseChanged;
        }

        void IDisposable.Dispose()
        {
            this.solutionService.UnadviseSolutionEvents( this.adviseSolutionEventsCookies );
        }

        /// <summary>
        /// Scans the entire solution until all features are found.
        /// </summary>
        private bool ScanSolution()
        {
            if ( this.registryHasAllFeatures )
            {
                return false;
            }
            
            foreach ( Project project in this.dte.Solution.Projects )
            {
                if ( !this.ScanProject( project ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans a project until all features are found.
        /// </summary>
        private bool ScanProject( Project project )
        {
            if ( project == null || this.registryHasAllFeatures )
            {
                return false;
            }

            // Read postsharp.config
            if ( DteHelpers.IsProjectSupported( project ) )
            {
                ProjectDocument projectDocument = ProjectDocument.GetInstance( project, false );
                if ( projectDocument != null && !this.ScanProjectDocument( projectDocument ) )
                {
                    return false;
                }

                string projectFile = project.FileName;
                // Scan directory and upwards.
                if ( !this.ScanDirectory( Path.GetDirectoryName( projectFile ) ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans a directory including parent directories until all features are found.
        /// </summary>
        private bool ScanDirectory( string directory )
        {
            if ( !this.scannedDirectories.Add( directory ) )
            {
                return true;
            }

            string postsharpDotConfig = Path.Combine( directory, "postsharp.config" );
            if (  File.Exists( postsharpDotConfig ) )
            {
                ProjectDocument projectDocument = null;
                try
                {
                    projectDocument = ProjectDocument.GetInstance( postsharpDotConfig );
                }
                catch ( Exception ex )
                {
                    TraceUtility.TraceError( ex.ToString() );
                }

                if ( projectDocument != null )
                {
                    this.ScanProjectDocument( projectDocument );
                }
            }

            // Try the parent directory.
            string parentDirectory = Path.GetDirectoryName( directory );
            if ( parentDirectory != null )
            {
                return this.ScanDirectory( parentDirectory );
            }

            return true;
        }
        
        /// <summary>
        /// Scans a project document, extracts licences, then continues until all features are found.
        /// </summary>
        private bool ScanProjectDocument( ProjectDocument projectDocument )
        {
            string[] licenses = projectDocument.GetLicenses().ToArray();
            this.licenseManager.LoadUserLicenses( licenses, LicenseSource.Configuration, projectDocument.FileName, null);
            this.InspectLicenses();
            return !this.HasAllFeatures();
        }

        /// <summary>
        /// Heuristic that determines whether all features are available.
        /// </summary>
        private bool HasAllFeatures()
        {
            return this.IsEvaluation;
        }

        /// <summary>
        /// Inspects the <see cref="licenseManager"/> and updates the <see cref="IsEvaluation"/> flag accordingly.
        /// </summary>
        private void InspectLicenses()
        {
            if ( this.licenseManager != null && this.licenseManager.UserLicenses != null )
            {
                foreach ( LicenseConfiguration license in this.licenseManager.UserLicenses )
                {
                    if ( license.License != null && license.License.Product == LicensedProduct.PostSharp30 )
                    {
                        LicenseType licenseType = ((CoreLicense)license.License).LicenseType;

                        if ( licenseType == LicenseType.Evaluation )
                        {
                            this.IsEvaluation = true;
                            break;
                        }
                    }
                }
            }
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.solutionService = (IVsSolution)ServiceProvider.GlobalProvider.GetService( typeof(SVsSolution) );
            this.solutionService.AdviseSolutionEvents( this, out uint cookies );
            this.adviseSolutionEventsCookies = cookies;

            this.dte = (DTE)ServiceProvider.GlobalProvider.GetService( typeof(SDTE) );
        }
        
        #region Solution

        /// <summary>
        /// Implementation of <see cref="IVsSolutionEvents"/>, invoked when a project is opened.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            this.ScanProject( DteHelpers.ToDteProject( pHierarchy ) );

            this.InspectLicenses();
            
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution( object pUnkReserved, int fNewSolution )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution( object pUnkReserved, ref int pfCancel )
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution( object pUnkReserved )
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Implementation of <see cref="IVsSolutionEvents"/>, invoked when the solution is closed.
        /// </summary>
        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            this.Refresh();

            return VSConstants.S_OK;
        }

        #endregion
        #region INotifyPropertyChanged

        /// <summary>
        /// Event raised when the value of a property has changed. 
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null )
        {
            // Raise a PropertyChanged event.
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ( handler != null ) handler( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
        }
        #endregion
    }
}
