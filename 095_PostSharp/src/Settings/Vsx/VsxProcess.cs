/*
 * Decides whether the PostSharp Visual Studio extensions need installing and, for a
 * self-extracting setup, whether an outdated NuGet Package Manager blocks the install, then
 * reports that decision through calls on a builder. The constructor does all the detection. It
 * asks the repository for installed versions and prerequisites, sorts each PostSharp package that
 * must be installed into a missing list or an ineligible list, and scans for processes that may
 * lock files when any install is required. Build reads those lists in a fixed priority: not
 * required, blocked by prerequisites, outdated NuGet, then install tasks, a locking-process
 * notice, the welcome page and the summary. RefreshLockingProcesses can repeat the process scan
 * later and replaces the collection's contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.Sdk.Utilities;


namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Instances are thread-affine, so construction, Build and RefreshLockingProcesses are expected
    /// to run on the thread that owns the object.
    /// </summary>
    [ThreadAffine]
    abstract class VsxProcess
    {
        /// <summary>
        /// Supplies installed versions, Visual Studio update levels, missing prerequisites and
        /// install tasks to both the constructor and Build.
        /// </summary>
        [Reference]
        private readonly IVsxRepository vsxRepository;

        /// <summary>
        /// The running application's version with the revision part removed; MustInstallVsx
        /// compares installed extensions against it.
        /// </summary>
        [Reference] 
        private static readonly Version currentPackageVersion = ApplicationInfo.Version.WithoutRevision();

        /// <summary>
        /// NuGet Package Manager packages to check; the single entry applies to Visual Studio SKU
        /// 12.0 and needs at least version 2.12.
        /// </summary>
        private static readonly VsxPackage[] nuGetVsxPackages = new[]
        {
            new VsxPackage(
                id: "NuGet.67e54e40-0ae3-42c5-a949-fddf5739e6a5",
                name: "NuGet Package Manager for Visual Studio 2013",
                allUsers: true,
                keyFileName: "NuGet.Core.dll",
                requiredVersion: new Version(2, 12),
                searchTerm: "nuget",
                minimalVsUpdateUpdateVersion: null,
                requiredVsSkuVersion: new Version(12, 0),
                localVsixFileName: null,
                requiredFramework: "Microsoft .NET Framework 4.5",
                prerequisites: null 

                )
        };

        /// <summary>
        /// Set only when at least one package that must be installed has all its prerequisites;
        /// Build uses it to decide whether ineligible packages are a warning or a blocking error.
        /// </summary>
        private readonly bool anyEligibleVisualStudioVersion;

        /// <summary>
        /// Highest PostSharp extension version installed across all SKUs, or null when none is
        /// installed.
        /// </summary>
        [Reference]
        protected Version MostRecentVsixVersion { get; }

        /// <summary>
        /// Packages that must be installed but cannot be, each carrying the reason text that Build
        /// shows.
        /// </summary>
        [Child]
        private AdvisableCollection<IneligibleVsxPackage> ineligiblePackages;

        /// <summary>
        /// Only a self-extracting setup checks the NuGet Package Manager version.
        /// </summary>
        protected bool IsSfxSetup { get; private set; }
        private readonly bool installNuget;
        /// <summary>
        /// Set when any PostSharp package must be installed, including packages that later prove
        /// ineligible.
        /// </summary>
        private readonly bool installOurCurrentVsx;

        /// <summary>
        /// File list handed to the file-system helper to find the processes using those files.
        /// </summary>
        [Child]
        private AdvisableCollection<string> lockingFiles = new AdvisableCollection<string>();

        /// <summary>
        /// Processes are held as references, not owned children, because they belong to the
        /// operating system.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ProcessCollection lockingProcesses = new ProcessCollection();

        /// <summary>
        /// Packages that passed every check; Build creates one install task for each.
        /// </summary>
        [Child]
        private AdvisableCollection<VsxPackage> missingPackages;

        /// <summary>
        /// NuGet Package Manager packages whose installed version is below the required one.
        /// </summary>
        [Child]
        private AdvisableCollection<VsxPackage> unsupportedNuGetPackageManagerPackages;

        /// <summary>
        /// Set by Build when it stops on a blocking condition, so callers can tell after Build that
        /// nothing will be installed.
        /// </summary>
        internal bool ArePrerequisitesMissing;

        internal bool IsRequired
        {
            get
            {
                return installOurCurrentVsx || installNuget;
            }
        }

        internal ProcessCollection LockingProcesses
        {
            get
            {
                return this.lockingProcesses;
            }
        }

        /// <summary>
        /// Joins the reasons with newlines, e.g. "A" and "B" give "A\nB"; Aggregate throws on an
        /// empty sequence, so it is only called after ineligiblePackages.Any() is checked.
        /// </summary>
        private string GetIneligibilityReasons()
        {
            string reasons = this.ineligiblePackages.Select(p => p.Reason).Aggregate( (l, r) => l + '\n' + r );
            return reasons;
        }

        /// <summary>
        /// Translates the detection results into builder calls; each blocking branch returns early
        /// so that no install tasks are added after an error message.
        /// </summary>
        protected void Build(IVsxProcessBuilder builder)
        {
            if (!this.IsRequired)
            {
                builder.NotRequired();
                return;
            }

            if (this.ineligiblePackages.Any())
            {
                // At least one Visual Studio version can still be served, so the ineligible ones
                // are only reported and installation continues.
                if (this.anyEligibleVisualStudioVersion)
                {
                    builder.SomeIneligiblePackages(this.GetIneligibilityReasons());
                }
                else
                {
                    string title = "PostSharp Tools for Visual Studio cannot be installed on your machine. \n\n" + this.GetIneligibilityReasons();

                    builder.MissingPrerequisite(title);
                    // Every package that had to be installed is ineligible, so the flag is set and
                    // the process ends here.
                    this.ArePrerequisitesMissing = true;
                    return;
                }
            }

            // Only the first outdated package appears in the message, even when several were
            // found.
            if (this.unsupportedNuGetPackageManagerPackages.Count > 0)
            {
                VsxPackage vsxPackage = this.unsupportedNuGetPackageManagerPackages.First();
                string vsSkuName;
                // ToString(2) keeps the major and minor parts, e.g. 12.0 gives "12.0"; a version
                // that is not in the table falls back to the generic name.
                if (!VsxUtilities.VsVersions.TryGetValue(vsxPackage.RequiredVsSkuVersion.ToString(2), out vsSkuName))
                {
                    vsSkuName = "Visual Studio";
                }

                string title = $"The lowest supported version of NuGet Package Manager for {vsSkuName} is {vsxPackage.RequiredVersion}. \n\n" +
                               "Please update the NuGet Package Manager using Visual Studio menu Tools > Extensions and Updates and execute the PostSharp installer again.";
                builder.MissingPrerequisite(title);
                this.ArePrerequisitesMissing = true;
                return;
            }

            // The backward-compatibility package counts as the whole job only when it is the sole
            // missing package.
            bool isBackwardCompatibilityOnly = this.missingPackages.Count == 1
                                               && this.missingPackages.First().Id ==
                                               VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;

            foreach (VsxPackage missingPackage in this.missingPackages)
            {
                // When other packages are installed as well, the backward-compatibility package is
                // flagged as excess and the repository receives that flag with the task.
                bool isExcessForBackwardCompatibility = !isBackwardCompatibilityOnly
                                                        && missingPackage.Id ==
                                                        VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;
                IProgressTask task = this.vsxRepository.CreateInstallVsxTask(missingPackage,
                                                                             isExcessForBackwardCompatibility);
                builder.AddTask(task);
            }



            // Locking processes only add a notice here; the tasks have already been queued.
            if (this.LockingProcesses.Count > 0)
            {
                builder.SomeLockingProcesses();
            }

            // Every required install that reaches this point ends with the welcome page and the
            // summary.
            builder.WelcomeWebPage();
            builder.Summary();
        }

        /// <summary>
        /// Collects installed NuGet packages that are older than required, e.g. 2.8 against 2.12; a
        /// package that is not installed returns null and is not listed, and the dictionary keyed
        /// by Id keeps one entry when several Visual Studio versions match the same package. It
        /// queries a new RegistryVsxRepository rather than the injected repository.
        /// </summary>
        private static IEnumerable<VsxPackage> GetUnsupportedNuGetVsxPackages(string vsVersion)
        {
            Dictionary<string, VsxPackage> unsupportedPackages = new Dictionary<string, VsxPackage>();
            IVsxRepository repository = new RegistryVsxRepository();

            // When target Visual Studio version is not specified, search the NuGet package among all supported.
            string[] vsVersionsToInspect = vsVersion != null ? new[] { vsVersion } : VsxUtilities.VsVersions.Keys.ToArray();

            foreach (string currentVsVersion in vsVersionsToInspect)
            {
                if (repository.IsVisualStudioInstalled(currentVsVersion))
                {
                    // The first table entry supporting this Visual Studio version is used; with no
                    // match the version is skipped.
                    VsxPackage package = nuGetVsxPackages.FirstOrDefault(p => p.IsVsSupported(currentVsVersion));

                    if (package != null)
                    {
                        Version installedVersion = repository.GetVsxInstalledVersion(currentVsVersion, package);
                        if (installedVersion != null && installedVersion < package.RequiredVersion)
                        {
                            unsupportedPackages[package.Id] = package;
                        }
                    }
                }
            }

            return unsupportedPackages.Values;
        }

        /// <summary>
        /// The collections are created first because the detection below adds to them, and Build
        /// later reads them.
        /// </summary>
        protected VsxProcess(string vsVersion, bool isSfxSetup, IVsxRepository vsxRepository)
        {
            this.ineligiblePackages = new AdvisableCollection<IneligibleVsxPackage>();
            this.missingPackages = new AdvisableCollection<VsxPackage>();
            this.unsupportedNuGetPackageManagerPackages = new AdvisableCollection<VsxPackage>();

            this.vsxRepository = vsxRepository;
            this.IsSfxSetup = isSfxSetup;

            if (this.IsSfxSetup)
            {
                // Each outdated package marks NuGet as needing installation and is kept for
                // Build's error message.
                foreach (VsxPackage unsupportedNuGetVsxPackage in GetUnsupportedNuGetVsxPackages(vsVersion))
                {
                    this.installNuget = true;
                    TraceUtility.TraceInformation("NuGet Package Manager package to be upgraded: {0}",
                                                  unsupportedNuGetVsxPackage.Name);
                    this.unsupportedNuGetPackageManagerPackages.Add(unsupportedNuGetVsxPackage);
                }
            }

            // Get a list of PostSharp extensions installed for the installed versions of VS.
            Version[] installedVsxVersions =
                VsxUtilities.PostSharpVsxPackages.Select(p => vsxRepository.GetVsxInstalledVersion(p.RequiredVsSkuVersion.ToString(2), p))
                    .Where(v => v != null)
                    .ToArray();

            // Set MostRecentVsixVersion.

            this.MostRecentVsixVersion = installedVsxVersions.Length > 0 ? installedVsxVersions.Max() : null;
            TraceUtility.TraceInformation("MostRecentVsixVersion = {0}", this.MostRecentVsixVersion);

            foreach (VsxPackage vsxPackage in VsxUtilities.PostSharpVsxPackages)
            {
                // A null or empty vsVersion considers every package; a specific version skips
                // packages that do not support it.
                if (!string.IsNullOrEmpty(vsVersion) && !vsxPackage.IsVsSupported(vsVersion))
                {
                    TraceUtility.TraceInformation("Specific vsVersion " + vsVersion +
                        " is specified and it is not supported by " + vsxPackage.Name + ".");
                    continue;
                }
                if (new VsxUtilities(vsxRepository).MustInstallVsx(vsxPackage, currentPackageVersion))
                {
                    var detectedVsUpdateVersion = vsxRepository.GetVsUpdateVersion(vsxPackage.RequiredVsSkuVersion);
                    // An unknown update level counts as sufficient, so the package goes on to the
                    // prerequisite check.
                    if (detectedVsUpdateVersion == null || vsxPackage.IsVsUpdateSufficient(detectedVsUpdateVersion))
                    {
                        TraceUtility.TraceInformation("detectedVsUpdateVersion ({0}) is unknown or sufficient - package {1} can be installed.", detectedVsUpdateVersion == null ? String.Empty : detectedVsUpdateVersion.ToString(), vsxPackage.Name);
                        // Any missing prerequisite makes the package ineligible instead of
                        // missing.
                        MissingPrerequisite[] invalidReasons = vsxRepository.GetMissingPrerequisites(vsxPackage).ToArray();
                        if (invalidReasons.Any())
                        {
                            TraceUtility.TraceInformation("Some prerequisite is not available, " + vsxPackage.Name + " cannot be installed.");
                            this.ineligiblePackages.Add(new IneligibleVsxPackage(vsxPackage, invalidReasons));
                        }
                        else
                        {
                            this.anyEligibleVisualStudioVersion = true;
                            TraceUtility.TraceInformation("Missing package: {0}", vsxPackage.Name);
                            this.missingPackages.Add(vsxPackage);
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation("detectedVsUpdateVersion ({0}), is not sufficient for package {1} because minimal required version is {2}, installation has to be skipped.", detectedVsUpdateVersion, vsxPackage.Name, vsxPackage.MinimalVsUpdateVersion == null ? String.Empty : vsxPackage.MinimalVsUpdateVersion.ToString());
                        // The detected update level is stored so the ineligibility reason can
                        // report it.
                        this.ineligiblePackages.Add(new IneligibleVsxPackage(vsxPackage, detectedVsUpdateVersion));
                    }

                    // Set in both branches, so IsRequired stays true even when every package is
                    // ineligible; that lets Build reach its ineligibility handling.
                    this.installOurCurrentVsx = true;


                }
            }


            // The process scan runs only when something will be installed.
            if (this.IsRequired)
            {
                this.RefreshLockingProcesses();
            }
        }


        /// <summary>
        /// Merges the processes the file-system helper reports with a name-based scan of all
        /// processes; any exception gives an empty list, which means no locking processes are
        /// reported.
        /// </summary>
        private IList<Process> GetLockingProcessesImpl()
        {
            try
            {
                // A null result from the helper becomes an empty list so the name-based scan can
                // add to it.
                IList<Process> processes = FileSystemHelper.GetProcessesUsingFiles(this.lockingFiles) ?? new List<Process>();

                // On Windows 7 some important PostSharp processes are not returned in this list.
                // We therefore enumerate all processes a compare them one by one to the list of locked files.

                Process[] allProcesses = Process.GetProcesses();

                foreach (Process process in allProcesses)
                {
                    // Names are compared in lower case, so a case difference still matches.
                    switch (process.ProcessName.ToLowerInvariant())
                    {
                        case "devenv":
                        case "msbuild":
                        case "perfwatson2":
                        case "microsoft.alm.shared.remoting.remotecontainer":
                        case "vstest.executionengine.x86":
                        case "servicehub.roslyncodeanalysisservice32":
                        case "servicehub.settingshost":
                        case "vstest.discoveryengine.x86":
                        case "servicehub.host.clr.x86":
                        case "servicehub.host.node.x86":
                        case "servicehub.vsdetouredhost":
                        case "git":
                            // Visual Studio, build, test, service host and git processes are added
                            // as locking processes, never killed, unless their Id is already
                            // listed.
                            if (processes.All(p => p.Id != process.Id))
                            {
                                TraceUtility.TraceInformation("Add locking process: " + process.ProcessName);
                                processes.Add(process);
                            }
                            break;

                        // PostSharp's own service processes are killed. When Kill succeeds, break
                        // leaves the switch without listing the process. When Kill throws, the
                        // empty catch swallows it and the process is listed as locking so the user
                        // can close it.
                        case "postsharp.srv.2.0-x64":
                        case "postsharp.srv.4.0-x64":
                        case "postsharp.srv.2.0-x86":
                        case "postsharp.srv.4.0-x86":
                        case "postsharp-net40-x64-srv":
                        case "postsharp-net40-x86-srv":
                        case "postsharp.hq":
                            if (processes.All(p => p.Id != process.Id))
                            {
                                try
                                {
                                    TraceUtility.TraceInformation("Killing process: {0}", process.ProcessName);
                                    process.Kill();
                                    break;
                                }
                                catch
                                {
                                }

                                processes.Add(process);
                            }

                            break;
                    }
                }

                return processes;
            }
            catch
            {
                return new List<Process>();
            }
        }

        /// <summary>
        /// Clears the collection before adding so it holds only the latest scan; callers can run it
        /// again after the constructor's first scan.
        /// </summary>
        internal void RefreshLockingProcesses()
        {
            TraceUtility.TraceInformation("Refreshing locking processes");
            this.lockingProcesses.Clear();
            var processes = this.GetLockingProcessesImpl();
            foreach (Process process in processes)
            {
                this.lockingProcesses.Add(process);
            }
            TraceUtility.TraceInformation("Refreshing locking processes finished");
        }


        /// <summary>
        /// Callbacks that Build issues in priority order; subclasses implement it to present the
        /// result.
        /// </summary>
        protected interface IVsxProcessBuilder
        {
            void NotRequired();

            void SomeIneligiblePackages(string message);

            void MissingPrerequisite(string message);

            void WelcomeWebPage();

            void Summary();

            void SomeLockingProcesses();

            void AddTask(IProgressTask task);
        }
    }
}
