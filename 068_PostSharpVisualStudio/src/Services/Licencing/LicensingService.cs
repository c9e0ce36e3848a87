/*
 * Works out whether any PostSharp user license in effect is an evaluation license. It reads
 * licenses from the shared user license store and from postsharp.config files, taken from each
 * project's own document and from the project's folder and every folder above it. The constructor
 * loads the store and subscribes to its Changed event. OnIdeInitialized must run before any
 * solution scan, because it supplies the solution service and DTE that the scans use. After that,
 * each opened project is scanned as it opens, and closing a solution triggers Refresh. The scan
 * methods return false to stop early once HasAllFeatures, which is just IsEvaluation, becomes
 * true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Utils;
using PostSharp.Sdk.Extensibility.Licensing;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Licencing
{
    [Export( typeof(ILicensingService) )]
    [Export( typeof(IPackageExtensionService) )]
    [NotifyPropertyChanged]
    [Synchronized]
    internal sealed class LicensingService : ILicensingService, INotifyPropertyChanged, IPackageExtensionService, IDisposable, IVsSolutionEvents
    {
        // Resiliance of the VS plugin is more important than design purity, so we disable reference integrity
        // for this class and those its references to.
        [Reference]
        private IVsSolution solutionService;

        [Reference]
        private DTE dte;

        /// <summary>
        /// Cookie from AdviseSolutionEvents in OnIdeInitialized; Dispose hands it back to
        /// unregister the solution event sink.
        /// </summary>
        private uint adviseSolutionEventsCookies;

        [Reference]
        private SharedUserLicenseManager licenseManager = new SharedUserLicenseManager();

        /// <summary>
        /// Snapshot of HasAllFeatures taken after reading only the license store; when true,
        /// ScanSolution and ScanProject return false without looking at any project.
        /// </summary>
        private bool registryHasAllFeatures;

        /// <summary>
        /// Compared ignoring case, so C:\Src and c:\src count once; nothing shown clears it, so
        /// folders scanned before a Refresh are skipped afterwards.
        /// </summary>
        [Reference]
        private readonly HashSet<string> scannedDirectories = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

        public LicensingService()
        {
            // dte and solutionService are still null at this point, so construction only reads the
            // license store and never scans the solution.
            this.Initialize();
        }

        public bool IsEvaluation { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        /// <summary>
        /// InspectLicenses only ever sets IsEvaluation to true, so this can raise the flag but
        /// never lower it.
        /// </summary>
        private void ScanRegistry()
        {
            licenseManager.LoadUserLicenses();
            this.InspectLicenses();
            this.registryHasAllFeatures = this.HasAllFeatures();
        }

        /// <summary>
        /// Re-reads the store, then the solution; ScanSolution relies on dte, which is set only by
        /// OnIdeInitialized.
        /// </summary>
        private void OnLicenseChanged( object sender, EventArgs e )
        {
            this.ScanRegistry();
            this.ScanSolution();
        }

        /// <summary>
        /// Regenerates the licenses.
        /// </summary>
        public void Refresh()
        {
            // Cleared first because InspectLicenses never resets it, so a removed evaluation
            // license would otherwise still count.
            this.IsEvaluation = false;
            // Detach from the current manager before Initialize replaces it, otherwise the
            // discarded manager would keep calling OnLicenseChanged.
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
        /// Returns true only when every project was scanned without reaching all features; the
        /// first false ends the loop.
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

        private bool ScanProject( Project project )
        {
            if ( project == null || this.registryHasAllFeatures )
            {
                return false;
            }

            if ( DteHelpers.IsProjectSupported( project ) )
            {
                // A null document skips straight to the directory scan of the project file's
                // folder.
                ProjectDocument projectDocument = ProjectDocument.GetInstance( project, false );
                if ( projectDocument != null )
                {
                    if ( !this.ScanProjectDocument( projectDocument ) )
                    {
                        return false;
                    }
                }

                string projectFileName = project.FileName;
                // Climbs from the project's folder to the drive root looking for postsharp.config
                // files.
                if ( !this.ScanDirectory( Path.GetDirectoryName( projectFileName ) ) )
                {
                    return false;
                }
            }

            return true;
        }

        private bool ScanDirectory( string directory )
        {
            // HashSet.Add returns false for a folder already seen, and true is returned so the
            // caller carries on. Example: with projects in C:\s\a and C:\s\b, the first visits
            // C:\s\a, C:\s and C:\; the second visits C:\s\b and stops at C:\s.
            if ( !this.scannedDirectories.Add( directory ) )
            {
                return true;
            }

            string projectDocumentFile = Path.Combine( directory, "postsharp.config" );
            if ( File.Exists( projectDocumentFile ) )
            {
                ProjectDocument projectDocument = null;

                // A config that fails to load is traced and skipped, so one bad file does not
                // abort the scan.
                try
                {
                    projectDocument = ProjectDocument.GetInstance( projectDocumentFile );
                }
                catch ( Exception e )
                {
                    TraceUtility.TraceError( e.ToString() );
                }

                if ( projectDocument != null )
                {
                    this.ScanProjectDocument( projectDocument );
                }
            }

            // GetDirectoryName returns null at a root, which ends the recursion.
            string parentDirectory = Path.GetDirectoryName( directory );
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
            string[] licenses = projectDocument.GetLicenses().ToArray();
            // Licenses from the config are added under the HavingReferenceFlag source, tagged with
            // the config's file name.
            this.licenseManager.LoadUserLicenses( licenses, LicenseSource.HavingReferenceFlag, projectDocument.FileName, null );
            this.InspectLicenses();

            // Inverted so that finding an evaluation license yields false, the signal for callers
            // to stop scanning.
            return !this.HasAllFeatures();
        }

        /// <summary>
        /// In this class, having all features means exactly that an evaluation license was found.
        /// </summary>
        private bool HasAllFeatures() => this.IsEvaluation;

        private void InspectLicenses()
        {
            if ( this.licenseManager != null && this.licenseManager.UserLicenses != null )
            {
                foreach ( LicenseConfiguration configuration in this.licenseManager.UserLicenses )
                {
                    // Only Core-product licenses are checked, and the cast expects their License
                    // object to be a CoreLicense.
                    if ( configuration.License != null && configuration.License.Product == LicensedProduct.Core )
                    {
                        LicenseType licenseType = ((CoreLicense) configuration.License).LicenseType;

                        if ( licenseType == LicenseType.Evaluation )
                        {
                            this.IsEvaluation = true;
                            // One evaluation license is enough to set the flag, so the rest are
                            // not checked.
                            break;
                        }
                    }
                }
            }
        }

        #region IPackageExtensionService Members

        void IPackageExtensionService.OnIdeInitialized()
        {
            // Requires the IDE's global service provider to be ready, which is why this runs here
            // and not in the constructor.
            this.solutionService = (IVsSolution) ServiceProvider.GlobalProvider.GetService( typeof(SVsSolution) );
            this.solutionService.AdviseSolutionEvents( this, out uint cookie );
            this.adviseSolutionEventsCookies = cookie;
            this.dte = (DTE) ServiceProvider.GlobalProvider.GetService( typeof(SDTE) );
        }

        #endregion

        #region IVsSolutionEvents Members

        int IVsSolutionEvents.OnAfterOpenProject( IVsHierarchy pHierarchy, int fAdded )
        {
            try
            {
                // Scans only the newly opened project; any exception is reported and S_OK is still
                // returned so Visual Studio carries on.
                this.ScanProject( DteHelpers.ToDteProject( pHierarchy ) );
                this.InspectLicenses();
            }
            catch ( Exception e )
            {
                PostSharpPackage.ReportUnhandledException( e );
            }

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject( IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseProject( IVsHierarchy pHierarchy, int fRemoved ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterLoadProject( IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryUnloadProject( IVsHierarchy pRealHierarchy, ref int pfCancel ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeUnloadProject( IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterOpenSolution( object pUnkReserved, int fNewSolution ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseSolution( object pUnkReserved, ref int pfCancel ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseSolution( object pUnkReserved ) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterCloseSolution( object pUnkReserved )
        {
            try
            {
                // After a solution closes, the store is reloaded and the evaluation flag is
                // recomputed from scratch.
                this.Refresh();
            }
            catch ( Exception e )
            {
                PostSharpPackage.ReportUnhandledException( e );
            }

            return VSConstants.S_OK;
        }

        #endregion
    }
}
