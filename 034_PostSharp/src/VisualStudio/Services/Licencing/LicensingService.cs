/*
 * Tracks whether a PostSharp30 evaluation license is in effect and exposes it as IsEvaluation.
 * InitializeAsync hooks solution updates, builds a SettingsLicenseManager, reads the user licenses
 * and then scans the solution. The solution scan reads licenses from each supported project's
 * document and from any postsharp.config in the project's directory or its ancestors. It loads
 * each set into the same manager and re-inspects it. Scanning stops as soon as IsEvaluation is
 * true, and a license change or Refresh repeats the registry and solution scans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Serialization;

namespace PostSharp.VisualStudio.Services.Licencing
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    internal sealed partial class LicensingService : AsyncInitializedObject, ILicensingService
    {
        
        // ReSharper disable once NotNullMemberIsNotInitialized
        [Reference] private IWorkspaceService workspace;
        /// <summary>
        /// Replaced on every Refresh, which first detaches the old instance's Changed handler.
        /// </summary>
        [Reference] private SettingsLicenseManager licenseManager;

        private bool isEvaluation;

        /// <summary>
        /// Set from the user licenses alone; when true, the solution and project scans return false
        /// at once because IsEvaluation is already set.
        /// </summary>
        private bool registryHasAllFeatures;

        /// <summary>
        /// Directories already checked for postsharp.config, so an ancestor shared by several
        /// projects is read only once; Refresh doesn't clear it.
        /// </summary>
        [Reference] private readonly HashSet<string> scannedDirectories;

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.workspace.SolutionUpdated += this.OnSolutionUpdated;
            // Must run before ScanSolution so the manager exists and registryHasAllFeatures
            // reflects the user licenses.
            this.Initialize();
            this.ScanSolution();
            return Task.CompletedTask;
        }

        private void ScanRegistry()
        {
            this.licenseManager.LoadUserLicenses();
            this.InspectLicenses();

            this.registryHasAllFeatures = this.HasAllFeatures();
        }

        private void OnLicenseChanged(object sender, EventArgs e)
        {
            this.ScanRegistry();
            this.ScanSolution();
        }


        public bool IsEvaluation
        {
            get => this.isEvaluation;
            private set => this.isEvaluation = value;
        }

        public void Refresh()
        {
            // Cleared first because InspectLicenses only ever sets the flag to true, so an earlier
            // evaluation result would otherwise remain.
            this.IsEvaluation = false;
            // Detaches from the manager that Initialize is about to replace, so changes on the old
            // one no longer trigger scans.
            this.licenseManager.Changed -= this.OnLicenseChanged;
            this.Initialize();
            this.ScanSolution();
        }

        private void Initialize()
        {
            this.licenseManager = new SettingsLicenseManager( true );
            this.licenseManager.LoadUserLicenses();

            this.ScanRegistry();

            this.licenseManager.Changed += this.OnLicenseChanged;
        }


        private bool ScanSolution()
        {
            if (this.registryHasAllFeatures)
            {
                return false;
            }

            if (this.workspace.Solution == null)
            {
                return true;
            }

            // Stops at the first project whose scan returns false, which happens once an
            // evaluation license has been found.
            foreach (var project in this.workspace.Solution.ProjectTargets)
            {
                if (!this.ScanProject(project))
                {
                    return false;
                }
            }

            return true;
        }


        private bool ScanProject(PsProjectTargetInfo project)
        {
            if ( project == null || this.registryHasAllFeatures )
                return false;

            if (project.IsSupported)
            {
                var projectDocument = ProjectDocument.GetInstance(project.Project.DteProject, false);

                if (projectDocument != null && !this.ScanProjectDocument(projectDocument))
                    return false;

                // Walks from the project file's directory up to the root, e.g. for
                // C:\src\app\app.csproj it checks C:\src\app, C:\src and C:\.
                if (!this.ScanDirectory(Path.GetDirectoryName(project.Project.FilePath)))
                    return false;
            }

            return true;
        }


        private bool ScanDirectory(string directory)
        {
            // A directory already in the set returns true at once; its ancestors were visited when
            // it was added, so the walk ends there.
            if (!this.scannedDirectories.Add(directory))
                return true;

            string possibleConfigurationFile = Path.Combine(directory, "postsharp.config");
            if (File.Exists(possibleConfigurationFile))
            {
                ProjectDocument appDocument = null;
                // A config file that fails to load is traced and skipped, so the walk still
                // continues upward.
                try
                {
                    appDocument = ProjectDocument.GetInstance(possibleConfigurationFile);
                }
                catch ( Exception e )
                {
                    TraceUtility.TraceError(e.ToString());
                }

                if (appDocument != null)
                    this.ScanProjectDocument(appDocument);
            }

            string parentDirectory = Path.GetDirectoryName(directory);
            // Path.GetDirectoryName returns null for a root, which ends the recursion.
            if ( parentDirectory != null && !ScanDirectory(parentDirectory))
                return false ;
            return true;
        }


        private bool ScanProjectDocument(ProjectDocument projectDocument)
        {
            var licenses = projectDocument.GetLicenses().ToArray();
            // Adds the document's licenses to those the manager already holds, tagged with the
            // Configuration source and the file name.
            this.licenseManager.LoadUserLicenses(licenses, LicenseSource.Configuration, projectDocument.FileName,
                                                 null);
            this.InspectLicenses();
            // True means keep scanning, because no evaluation license has been seen yet.
            return !this.HasAllFeatures();
        }

        private bool HasAllFeatures()
        {
            return this.IsEvaluation;
        }

        private void InspectLicenses()
        {
            if (licenseManager != null && licenseManager.UserLicenses != null)
            {
                foreach (LicenseConfiguration license in licenseManager.UserLicenses)
                {
                    // Only an evaluation license for PostSharp30 sets the flag; the loop stops at
                    // the first match.
                    if (license.License != null && license.License.Product == LicensedProduct.PostSharp30 &&
                        license.License.LicenseType == LicenseType.Evaluation)
                    {
                        IsEvaluation = true;
                        break;
                    }
                }
            }
        }

        private void OnSolutionUpdated(object sender, EventArgs e)
        {
            this.ScanSolution();
        }


        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copied to a local so a handler removed on another thread between the check and the
            // call can't leave it null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
