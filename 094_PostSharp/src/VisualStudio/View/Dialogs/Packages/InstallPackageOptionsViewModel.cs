/*
 * Holds the options a user picks before packages are installed into a solution: the install
 * method, the repository folder, whether to store that folder as a relative path, and whether to
 * remember the choice. Setting the method or the repository path runs Validate, which updates the
 * invalid flag and the message the dialog shows. For the Folder method, checking the path needs
 * the first install request, which is read lazily from the supplied provider and then cached.
 * CurrentOptions packs the chosen values into an InstallPackageOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.FileSystem;

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>
    /// Property-changed events are raised automatically, including for the computed properties that
    /// depend on the fields below, and access to the object's state is guarded by reader/writer
    /// locking.
    /// </summary>
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class InstallPackageOptionsViewModel
    {
        [Reference]
        private readonly Lazy<InstallPackageRequest[]> installRequests;

        private readonly Func<IEnumerable<InstallPackageRequest>> installRequestsProvider;

        private string repositoryPath;

        private PackageInstallationMethods selectedMethod;

        private string solutionPath;

        private bool isNugetAvailable;

        private bool rememberSettingsForSolution;

        private bool isRepositoryPathInvalid;

        private bool storeRelativePath;


        public string SolutionPath
        {
            get { return this.solutionPath; }
            private set { this.solutionPath = value; }
        }
        public bool IsNugetAvailable
        {
            get { return this.isNugetAvailable; }
            private set { this.isNugetAvailable = value; }
        }
        /// <summary>
        /// Inverse of IsNugetAvailable, so the view can bind to either one without a converter.
        /// </summary>
        public bool IsNugetUnavailable => !this.IsNugetAvailable;


        public PackageInstallationMethods SelectedMethod
        {
            get { return this.selectedMethod; }
            set
            {
                this.selectedMethod = value;
                this.Validate();
            }
        }

        /// <summary>
        /// Only the Folder and NewFolder methods use a repository path; NuGet does not.
        /// </summary>
        public bool IsRepositoryPathRequired => this.SelectedMethod == PackageInstallationMethods.Folder || this.SelectedMethod == PackageInstallationMethods.NewFolder;

        public string RepositoryPath
        {
            get { return this.repositoryPath; }
            set
            {
                this.repositoryPath = value;
                this.Validate();
            }
        }

        public bool RememberSettingsForSolution
        {
            get { return this.rememberSettingsForSolution; }
            set { this.rememberSettingsForSolution = value; }
        }

        public bool IsRepositoryPathInvalid
        {
            get { return this.isRepositoryPathInvalid; }
            private set { this.isRepositoryPathInvalid = value; }
        }

        public bool StoreRelativePath
        {
            get { return this.storeRelativePath; }
            set { this.storeRelativePath = value; }
        }

        /// <summary>
        /// An invalid path blocks the dialog only when the method needs a path. For example, with
        /// NuGet and an empty path, IsRepositoryPathInvalid is true, but IsValid still returns
        /// true.
        /// </summary>
        public bool IsValid => !(this.IsRepositoryPathInvalid && this.IsRepositoryPathRequired);

        public string RepositoryPathValidationMessage { get; private set; }

        public InstallPackageOptions CurrentOptions
        {
            get
            {
                return new InstallPackageOptions
                       {
                           Method = this.SelectedMethod,
                           RepositoryRootPath = this.RepositoryPath,
                           StoreRelativePath = this.StoreRelativePath
                       };
            }
        }

        [IgnoreAutoChangeNotification]
        public string PostSharpVersion => ApplicationInfo.Version.ToString(3);

        /// <summary>
        /// Set from the folder picker. Its getter returns the repository path after any PostSharp
        /// folder has been added.
        /// </summary>
        public string SelectedPath
        {
            get { return this.repositoryPath; }
            set
            {
                switch (this.SelectedMethod)
                {
                    case PackageInstallationMethods.NewFolder:
                        // If the user picked a folder named "PostSharp", it is taken as the full repository path.
                        // Otherwise, a "PostSharp" folder is created inside the selected folder.
                        var newFolderName = Path.GetFileName(value);

                        if ( !string.IsNullOrEmpty( newFolderName ) && newFolderName.Equals("PostSharp", StringComparison.OrdinalIgnoreCase) )
                        {
                            this.RepositoryPath = value;
                        }
                        else
                        {
                            this.RepositoryPath = Path.Combine(value, "PostSharp");
                        }
                        break;
                    default:
                        this.RepositoryPath = value;
                        break;
                }
            }
        }

        /// <summary>
        /// The text depends only on SelectedMethod, so it is left out of automatic change tracking.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public string LocateFolderTitle
        {
            get
            {
                switch (this.SelectedMethod)
                {
                    case PackageInstallationMethods.Folder:
                        return "Locate PostSharp folder";
                    case PackageInstallationMethods.NewFolder:
                        return "Locate destination folder where PostSharp will be extracted";
                    default:
                        return "Locate folder";
                }
            }
        }

        protected InstallPackageOptionsViewModel(
            InstallPackageOptions model,
            Func<IEnumerable<InstallPackageRequest>> installRequestsProvider,
            IPackageService packageService,
            string solutionPath)
        {
            Code.RequiredNonNull(model, "model");
            Code.RequiredNonNull(installRequestsProvider, "installRequestsProvider");

            // The lambda reads the field when it first runs, not when it is created. This works
            // because the next line assigns the field before anything can read Value.
            this.installRequests = new Lazy<InstallPackageRequest[]>(() => this.installRequestsProvider().ToArray());
            this.installRequestsProvider = installRequestsProvider;

            // This goes through the setter, so Validate runs while repositoryPath is still null
            // and sets the empty-path message. The path is then assigned to the field directly, so
            // Validate does not run a second time here.
            this.SelectedMethod = model.Method;
            this.repositoryPath = model.RepositoryRootPath;
            this.SolutionPath = solutionPath;
            this.StoreRelativePath = model.StoreRelativePath;

            // The option to remember settings for the solution starts out turned on, whatever the
            // model holds.
            this.RememberSettingsForSolution = true;

            this.IsNugetAvailable = packageService.IsMethodAvailable(PackageInstallationMethods.NuGet);
            // A saved NuGet choice falls back to Folder when NuGet cannot be used. That setter
            // validates the path again.
            if (!this.IsNugetAvailable && this.SelectedMethod == PackageInstallationMethods.NuGet)
            {
                this.SelectedMethod = PackageInstallationMethods.Folder;
            }

            if (!string.IsNullOrEmpty(this.RepositoryPath))
            {
                this.Validate();
            }
        }

        /// <summary>
        /// Returns IsValid, not just whether the path passed its checks, so a bad path still counts
        /// as valid for NuGet.
        /// </summary>
        public bool Validate()
        {
            // Validate the value of RepositoryPath and set IsRepositoryPathInvalid and RepositoryPathValidationMessage if necessary.
            if (!string.IsNullOrEmpty(this.repositoryPath))
            {
                // NewFolder rejects an existing folder only when it holds files directly;
                // subfolders alone do not count. A folder that does not exist passes and goes to
                // the final else branch.
                if (this.SelectedMethod == PackageInstallationMethods.NewFolder
                    &&
                    Directory.Exists(this.repositoryPath)
                    &&
                    Directory.GetFiles(this.repositoryPath).Length > 0)
                {
                    this.RepositoryPathValidationMessage = "The folder already contains files. Please, select an empty folder.";
                    this.IsRepositoryPathInvalid = true;
                    return false;
                }
                else if (this.SelectedMethod == PackageInstallationMethods.Folder)
                {
                    // The folder is checked against the first request's package and target project
                    // only. If there are no requests, the flag and message keep their earlier
                    // values.
                    var firstRequest = this.installRequests.Value.FirstOrDefault();
                    if (firstRequest != null)
                    {
                        IPackageReference reference = new FileSystemProjectReference(this.repositoryPath, firstRequest.Package, firstRequest.TargetProject);
                        string validationMessage;
                        if (!reference.Validate(out validationMessage))
                        {
                            this.RepositoryPathValidationMessage = validationMessage;
                            this.IsRepositoryPathInvalid = true;
                        }
                        else
                        {
                            this.IsRepositoryPathInvalid = false;
                            this.RepositoryPathValidationMessage = null;
                        }
                    }
                }
                else
                {
                    this.IsRepositoryPathInvalid = false;
                }
            }
            else
            {
                this.RepositoryPathValidationMessage = "The folder path cannot be empty.";
                this.IsRepositoryPathInvalid = true;
            }

            // IsValid also depends on SelectedMethod, so the result can be true even when the flag
            // was just set.
            return this.IsValid;
        }

        private InstallPackageRequest[] GetInstallRequest()
        {
            return this.installRequestsProvider().ToArray();
        }
    }
}
