#region

using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Platform;
using PostSharp.Settings.Vsx.Installation;
using PostSharp.Settings.Vsx.VisualStudio;
using PostSharp.Settings.Wizard.Progress;

#endregion

namespace PostSharp.Settings.Vsx
{
    [HasInherited]
    [ThreadAffine]
    internal abstract class VsxProcess
    {
        [Reference] private readonly IVsxRepository vsxRepository;
        private bool anyEligibleVisualStudioVersion;
        [Reference] protected System.Version MostRecentVsixVersion { get; set; }

        [Child]
        private AdvisableCollection<InstallationInstance> installationInstances;

        [Child, NotNull] private AdvisableCollection<string> lockingFiles = new AdvisableCollection<string>();

        [Child(ItemsRelationship = RelationshipKind.Reference), NotNull]
        private AdvisableCollection<Process> lockingProcesses = new AdvisableCollection<Process>();

        internal bool ArePrerequisitesMissing;
        internal AdvisableCollection<Process> LockingProcesses => this.lockingProcesses;
        internal bool WarnThatNoVsInstallationExists;

        protected VsxProcess(IVsxRepository compositeVsxRepository = null)
        {
            this.installationInstances = new AdvisableCollection<InstallationInstance>();
            this.vsxRepository = compositeVsxRepository;
        }

#if !BACKEND
        public void Init()
        {
            // ToArray() gets rid of InvalidOperationException:
            // An attempt was made to transition a task to a final state when it had already completed.

            var vsxInstalledVersions = VsxUtilities.PostSharpVsxPackages.Select(
                    p => this.vsxRepository.GetVsxInstalledVersion(p.RequiredVsSkuVersion.ToString(2), p))
                .Where(v => v != null).ToArray();

            this.MostRecentVsixVersion = vsxInstalledVersions.Length > 0
                ? vsxInstalledVersions.Max()
                : null;

            TraceUtility.TraceInformation("MostRecentVsixVersion = {0}", this.MostRecentVsixVersion);

            // Initially there is the warning anticipated
            this.WarnThatNoVsInstallationExists = true;

            bool installationVerifyRequired = false;

            foreach (VsxPackage vsxPackage in VsxUtilities.PostSharpVsxPackages)
            {
                foreach (VisualStudioInstance visualStudioInstance in this.vsxRepository.GetAllInstances())
                {
                    if (vsxPackage.IsVsSupported(visualStudioInstance.Version))
                    {
                        // If at least one VS instance exist, then no warning that no VS pacjage was found
                        this.WarnThatNoVsInstallationExists = false;

                        // Also make sure VS instance version is able to work with current VS update
                        System.Version detectedVsUpdateVersion =
                            this.vsxRepository.GetVsUpdateVersion(vsxPackage.RequiredVsSkuVersion,
                                visualStudioInstance);

                        if (detectedVsUpdateVersion == null || vsxPackage.IsVsUpdateSufficient(detectedVsUpdateVersion))
                        {
                            TraceUtility.TraceInformation(
                                "detectedVsUpdateVersion ({0}) is unknown or sufficient - package {1} can be installed.",
                                detectedVsUpdateVersion == null ? string.Empty : detectedVsUpdateVersion.ToString(),
                                vsxPackage.Name);

                            MissingPrerequisite[] missingPrerequisites =
                                this.vsxRepository.GetMissingPrerequisites(vsxPackage, visualStudioInstance)
                                    .ToArray();

                            if (missingPrerequisites.Any())
                            {
                                TraceUtility.TraceInformation("Some prerequisite is not available, " +
                                                              vsxPackage.Name + " cannot be installed.");
                                this.installationInstances.Add(
                                    new IneligibleInstallationInstance(visualStudioInstance, vsxPackage, vsxPackage.Name,
                                        string.Join(", ", missingPrerequisites.Select(p => p.Package.DisplayName + " is missing"))));
                            }
                            else
                            {
                                this.anyEligibleVisualStudioVersion = true;
                                TraceUtility.TraceInformation("Missing package: {0}", vsxPackage.Name);
                                this.installationInstances.Add(new EligibleInstallationInstance(visualStudioInstance,
                                    vsxPackage));
                            }
                        }
                        else
                        {
                            TraceUtility.TraceInformation(
                                "detectedVsUpdateVersion ({0}), is not sufficient for package {1} because minimal required version is {2}, installation has to be skipped.",
                                detectedVsUpdateVersion, vsxPackage.Name,
                                vsxPackage.MinimalVsUpdateVersion == null
                                    ? string.Empty
                                    : vsxPackage.MinimalVsUpdateVersion.ToString());

                            this.installationInstances.Add(new IneligibleInstallationInstance(
                                visualStudioInstance, vsxPackage, vsxPackage.Name, "Visual Studio update " + detectedVsUpdateVersion + " is older than " + vsxPackage.MinimalVsUpdateVersion));
                        }

                        installationVerifyRequired = true;
                    }
                }
            }

            if (installationVerifyRequired)
            {
                this.RefreshLockingProcesses();
            }
        }

        private string GetIneligibilityReasons()
        {
            return this.installationInstances.OfType<IneligibleInstallationInstance>().Select(p => p.Reason)
                .Aggregate((l, r) => l + "\n" + r);
        }

        protected async Task BuildAsync(IVsxProcessBuilder builder)
        {
            if (this.WarnThatNoVsInstallationExists)
            {
                await builder.AddNoVisualStudioInstallationPageAsync();
                return; // No other pages are relevant
            }

            if (this.installationInstances.Any(instance => instance is IneligibleInstallationInstance) &&
                !this.anyEligibleVisualStudioVersion)
            {
                string message = "PostSharp Tools for Visual Studio cannot be installed on your machine. \n\n" +
                                 this.GetIneligibilityReasons();

                await builder.AddMissingPrerequisitePageAsync(message);
                this.ArePrerequisitesMissing = true;
                return;
            }

            bool missingJustBackwardCompatibilityPackage =
                this.installationInstances.Count(ii => ii is EligibleInstallationInstance) == 1 &&
                this.installationInstances.Where(ii => ii is EligibleInstallationInstance).Cast
                    <EligibleInstallationInstance>().First().Package.Id == VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;


            foreach (InstallationInstance installationInstance in this.installationInstances)
            {
                bool isBackwardCompatibilityPackage =
                    !missingJustBackwardCompatibilityPackage && installationInstance.Package.Id ==
                    VsxUtilities.PostSharpToolsBackwardCompatibilityPackage.Id;

                var eligibleInstallationInstance = installationInstance as EligibleInstallationInstance;

                if (eligibleInstallationInstance != null)
                {
                    await builder.AddTaskPageAsync(this.vsxRepository.CreateInstallVsxTask(
                        eligibleInstallationInstance, isBackwardCompatibilityPackage));
                }
                else
                {
                    var ineligibleInstallationInstance = installationInstance as IneligibleInstallationInstance;

                    if (ineligibleInstallationInstance != null && !isBackwardCompatibilityPackage)
                    {
                        await builder.AddTaskPageAsync(
                            new DisabledInstallVsxTask(ineligibleInstallationInstance));
                    }
                }
            }

            // Run/show pages by the builder
            if (this.LockingProcesses.Count > 0)
            {
                await builder.AddLockingProcessesPageAsync();
            }

            await builder.AddWelcomeWebPageAsync();
            await builder.AddSummaryPageAsync();
        }

        internal void RefreshLockingProcesses()
        {
            TraceUtility.TraceInformation("Refreshing locking processes");
            this.lockingProcesses.Clear();
            foreach (Process ps in this.GetLockingProcessesImpl())
            {
                this.lockingProcesses.Add(ps);
            }

            TraceUtility.TraceInformation("Refreshing locking processes finished");
        }

        internal virtual System.Collections.Generic.IList<Process> GetLockingProcessesImpl()
        {
            try
            {
                System.Collections.Generic.IList<Process> result =
                    (SystemServiceLocator.GetService<IResourceMonitorService>(true)
                         .GetProcessesUsingFiles(this.lockingFiles)) ?? new System.Collections.Generic.List<Process>();
                foreach (Process process in Process.GetProcesses())
                {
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
                        case "mspdbsrv":
                        case "vstest.console":
                        {
                            if (result.All(p => p.Id != process.Id))
                            {
                                TraceUtility.TraceInformation("Add locking process: " + process.ProcessName);
                                result.Add(process);
                            }
                            break;
                        }
                        case "postsharp.srv.2.0-x64":
                        case "postsharp.srv.4.0-x64":
                        case "postsharp.srv.2.0-x86":
                        case "postsharp.srv.4.0-x86":
                        case "postsharp-net40-x64-srv":
                        case "postsharp-net40-x86-srv":
                        case "postsharp.hq":

                            // We excluded these processes in previous builds of this wizard and if there
                            // is still some of it running it will lock files we are interested in. We
                            // will try to kill them.

                            if (result.All(p => p.Id != process.Id))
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

                                result.Add(process);
                            }

                            break;
                        default:
                            break;
                    }
                }

                return result;
            }
            catch
            {
                return new System.Collections.Generic.List<Process>();
            }
        }

        protected internal interface IVsxProcessBuilder
        {
            Task AddNotRequiredPageAsync();
            Task AddWelcomeWebPageAsync();
            Task AddMissingPrerequisitePageAsync(string message);
            Task AddSummaryPageAsync();
            Task AddLockingProcessesPageAsync();
            Task AddTaskPageAsync(IProgressTask task);
            Task AddNoVisualStudioInstallationPageAsync();
        }
#endif
    }
}
