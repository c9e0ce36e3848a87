/*
 * Decides whether the Visual Studio extension packages must be installed and, if so, drives a
 * builder through the installation steps. The constructor does all the inspection: it asks the
 * repository for installed versions, filters packages by the requested Visual Studio version, and
 * sorts each package that must be installed into missing (installable) or ineligible (Visual
 * Studio update too old or prerequisites absent). Build then turns that state into an ordered
 * series of builder calls, stopping early when nothing is required or nothing can be installed.
 * The processes that may block installation are gathered at construction when installation is
 * required, and can be gathered again through RefreshLockingProcesses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Abstract base whose constructor and Build are protected, so a subclass supplies the concrete
    /// builder and decides when Build runs.
    /// </summary>
    [HasInheritedAttribute]
    [ThreadAffine( AttributeId = 6662267793510931552L, AttributePriority = 268435456 )]
    internal abstract class VsxProcess
    {
        [Reference]
        private readonly IVsxRepository vsxRepository;

        [Reference]
        protected Version MostRecentVsixVersion { get; }
        [Reference]
        private static readonly Version currentPackageVersion;

        /// <summary>
        /// Set as soon as one package lands in missingPackages; Build uses it to tell partial
        /// ineligibility from total ineligibility.
        /// </summary>
        private readonly bool anyEligibleVisualStudioVersion;
        [Child]
        private AdvisableCollection<IneligibleVsxPackage> ineligiblePackages;
        /// <summary>
        /// Set for each package that passes the version filter and must be installed, even when
        /// that package is then found ineligible, so IsRequired can be true with nothing
        /// installable.
        /// </summary>
        private readonly bool installOurCurrentVsx;
        [Child]
        private AdvisableCollection<string> lockingFiles = new AdvisableCollection<string>();
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private ProcessCollection lockingProcesses = new ProcessCollection();
        [Child]
        private AdvisableCollection<VsxPackage> missingPackages;

        static VsxProcess()
        {
            currentPackageVersion = ApplicationInfo.Version.WithoutRevision();
        }

        protected VsxProcess(string vsVersion, bool isSfxSetup, IVsxRepository vsxRepository)
        {
            this.ineligiblePackages = new AdvisableCollection<IneligibleVsxPackage>();
            this.missingPackages = new AdvisableCollection<VsxPackage>();
            this.vsxRepository = vsxRepository;
            this.IsSfxSetup = isSfxSetup;

            // Queries each package with the first two parts of its required Visual Studio version
            // (for example 15.0) and drops packages that report no installed version.
            var installedPackageVersions =
                VsxUtilities.PostSharpVsxPackages.Select(p => this.vsxRepository.GetVsxInstalledVersion(p.RequiredVsSkuVersion.ToString( 2 ), p ))
                    .Where( v => v != null)
                    .ToArray();
            // Highest installed version across all packages, e.g. 6.0 and 6.1 give 6.1; null when
            // no package is installed.
            this.MostRecentVsixVersion = installedPackageVersions.Length > 0
                                             ? installedPackageVersions.Max()
                                             : null;
	        TraceUtility.TraceInformation("MostRecentVsixVersion = {0}", this.MostRecentVsixVersion);


            foreach (var postSharpVsxPackage in VsxUtilities.PostSharpVsxPackages)
            {
                // A null or empty vsVersion means no filter, so every package is considered.
                if( !string.IsNullOrEmpty( vsVersion ) && !postSharpVsxPackage.IsVsSupported( vsVersion ))
                {
                    TraceUtility.TraceInformation(
                            $"Specific vsVersion {vsVersion} is specified and it is not supported by {postSharpVsxPackage.Name}.");
                    continue;
                }

                if (new VsxUtilities(this.vsxRepository).MustInstallVsx(postSharpVsxPackage, currentPackageVersion))
                {
                    var detectedVsUpdateVersion = this.vsxRepository.GetVsUpdateVersion(postSharpVsxPackage.RequiredVsSkuVersion);
                    // An unknown update version counts as sufficient, so the package is only
                    // rejected when a detected update is known to be too old.
                    if (detectedVsUpdateVersion == null || postSharpVsxPackage.IsVsUpdateSufficient(detectedVsUpdateVersion))
                    {
                        TraceUtility.TraceInformation(
                            "detectedVsUpdateVersion ({0}) is unknown or sufficient - package {1} can be installed.",
                            detectedVsUpdateVersion == null ? string.Empty : detectedVsUpdateVersion.ToString(),
                            postSharpVsxPackage.Name);

                        // Even with a sufficient update, any missing prerequisite moves the
                        // package to the ineligible list instead of the missing list.
                        var missingPrerequisites = this.vsxRepository.GetMissingPrerequisites(postSharpVsxPackage).ToArray();
                        if (missingPrerequisites.Any())
                        {
                            TraceUtility.TraceInformation(
                                $"Some prerequisite is not available, {postSharpVsxPackage.Name} cannot be installed.");
                            this.ineligiblePackages.Add(new IneligibleVsxPackage(postSharpVsxPackage, missingPrerequisites));

                        }
                        else
                        {
                            this.anyEligibleVisualStudioVersion = true;
                            TraceUtility.TraceInformation("Missing package: {0}", postSharpVsxPackage.Name);
                            this.missingPackages.Add(postSharpVsxPackage);
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation(
                            "detectedVsUpdateVersion ({0}), is not sufficient for package {1} because minimal required version is {2}, installation has to be skipped.",
                            detectedVsUpdateVersion,
                            postSharpVsxPackage.Name,
                            postSharpVsxPackage.MinimalVsUpdateVersion == null ? string.Empty : postSharpVsxPackage.MinimalVsUpdateVersion.ToString());

                        // Records the too-old update version, which becomes part of the reason
                        // text reported by Build.
                        this.ineligiblePackages.Add(new IneligibleVsxPackage(postSharpVsxPackage, detectedVsUpdateVersion));
                    }
                    this.installOurCurrentVsx = true;
                }
            }

            // Locking processes are only looked up when something must be installed; otherwise the
            // collection stays empty.
            if (this.IsRequired)
                this.RefreshLockingProcesses();
        }

        protected bool IsSfxSetup { get; private set; }

        internal bool IsRequired
        {
            get { return this.installOurCurrentVsx; }
        }

        internal ProcessCollection LockingProcesses
        {
            get { 
                return this.lockingProcesses;

            }
        }

        /// <summary>
        /// Joins every reason with a newline, e.g. reasons "A" and "B" give "A\nB"; Aggregate
        /// throws on an empty list, and Build only calls this after checking the list is not empty.
        /// </summary>
        private string GetIneligibilityReasons()
        {
            return this.ineligiblePackages.Select(p => p.Reason).Aggregate((l,r) => l + "\n" + r);
        }

        /// <summary>
        /// Call order matters to the builder: NotRequired or NoEligiblePackage end the sequence
        /// alone; otherwise an optional ineligibility notice comes first, then one task per missing
        /// package, an optional locking notice, the welcome page and the summary.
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
                // With at least one eligible package, the ineligible ones are only reported and
                // installation continues; with none, the whole process stops with a single
                // message.
                if (this.anyEligibleVisualStudioVersion)
                {
                    builder.SomeIneligiblePackages(GetIneligibilityReasons());
                }
                else
                {
                    string message = $"PostSharp Tools for Visual Studio cannot be installed on your machine. \n\n{this.GetIneligibilityReasons()}";

                    builder.NoEligiblePackage(message);
                    return;
                }
            }
            // True only when the sole missing package is the backward-compatibility package.
            bool isCompositeInstall = this.missingPackages.Count == 1 &&
                                         this.missingPackages.First().Id ==
                                         VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;

            foreach (VsxPackage package in this.missingPackages)
            {
                // The backward-compatibility package skips the file check unless it is installed
                // alone; every other package always has its files checked.
                bool dontCheckFiles = !isCompositeInstall && package.Id == VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;

                builder.AddTask(this.vsxRepository.CreateInstallVsxTask(package, dontCheckFiles));
            }

            // Uses the list built at construction or by the latest RefreshLockingProcesses call,
            // so it can be stale if processes started or ended since.
            if (this.LockingProcesses.Count > 0)
            {
                builder.SomeLockingProcesses();
            }

            builder.WelcomeWebPage();

            builder.Summary();
        }


        internal void RefreshLockingProcesses()
        {
            TraceUtility.TraceInformation("Refreshing locking processes");

            // Cleared first so a repeated refresh replaces the previous result instead of adding
            // to it.
            this.lockingProcesses.Clear();

            foreach (var lockingProcess in this.GetLockingProcessesImpl())
                this.lockingProcesses.Add( lockingProcess );

            TraceUtility.TraceInformation("Refreshing locking processes finished");
        }

        /// <summary>
        /// Combines processes found holding lockingFiles with running processes matched by name;
        /// the first name group is only reported, the second is killed and only reported if the
        /// kill fails.
        /// </summary>
        private IList<Process> GetLockingProcessesImpl()
        {
            // Any exception anywhere in the lookup yields an empty list, though processes already
            // killed before the failure stay killed.
            try
            {
                // A null result from the file lookup is replaced by an empty list so the name
                // matching below can add to it.
                var toReturn = FileSystemHelper.GetProcessesUsingFiles(this.lockingFiles) ??
                               new List<Process>();

                // we hardcoded some process names that are know for sure are locking the files and we want to kill them if they are running.
                foreach (var process in Process.GetProcesses())
                {
                    // Names are compared in lower case, so process names match regardless of their
                    // casing.
                    switch (process.ProcessName.ToLowerInvariant())
                    {
                        case "vstest.discoveryengine.x86":
                        case "servicehub.roslyncodeanalysisservice32":
                        case "servicehub.settingshost":
                        case "vstest.executionengine.x86":
                        case "servicehub.host.clr.x86":
                        case "servicehub.host.node.x86":
                        case "servicehub.vsdetouredhost":
                        case "microsoft.alm.shared.remoting.remotecontainer":
                        case "msbuild":
                        case "perfwatson2":
                        case "devenv":
                            // Matching by process Id keeps a process already found by the file
                            // lookup from being listed twice.
                            if (toReturn.All(p => p.Id != process.Id))
                            {
                                TraceUtility.TraceInformation(string.Format("Add locking process: {0}", process.ProcessName));
                                toReturn.Add(process);
                            }

                            break;

                        case "postsharp.srv.2.0-x64":
                        case "postsharp.srv.4.0-x64":
                        case "postsharp.srv.2.0-x86":
                        case "postsharp.srv.4.0-x86":
                        case "postsharp-net40-x64-srv":
                        case "postsharp-net40-x86-srv":
                        case "postsharp.hq":
                            // Processes already listed as holding files are neither killed nor
                            // listed again.
                            if (toReturn.All(p => p.Id != process.Id))
                            {
                                try
                                {
                                    TraceUtility.TraceInformation("Killing process: {0}", process.ProcessName);
                                    process.Kill();
                                }
                                catch
                                {
                                    // A process that could not be killed is reported as locking so
                                    // the user can close it.
                                    toReturn.Add(process);
                                }
                            }

                            break;
                    }
                }

                return toReturn;
            }
            catch
            {
                // Anything bad can happen here
                return new List<Process>();
            }
        }

        /// <summary>
        /// Receives the outcome of Build as a sequence of steps; AddTask may be called once per
        /// missing package, the others at most once each.
        /// </summary>
        protected interface IVsxProcessBuilder
        {
            void NotRequired();
            void SomeIneligiblePackages(string message);
            void NoEligiblePackage(string message);
            void WelcomeWebPage();
            void Summary();
            void SomeLockingProcesses();
            void AddTask(IProgressTask task);
        }
    }
}
