/*
 * Answers Visual Studio installation and prerequisite queries by enumerating installed instances
 * through the Visual Studio setup configuration COM API. The instances are read once, lazily, into
 * a shared static array that keeps only instances whose product id is in the accepted edition set.
 * Every public query then filters that array by comparing major versions with a requested version.
 * Prerequisite checks compare each matching instance's package ids with the extension's
 * prerequisites. Installation builds an InstallVsxTask that runs the VSIXInstaller of the newest
 * matching instance against the ids of all matching instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.Setup.Configuration;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Settings.Wizard.Registration;
using ISetupPackageReference = Microsoft.VisualStudio.Setup.Configuration.ISetupPackageReference;

namespace PostSharp.Settings.Vsx
{
    [Immutable]
    internal sealed class ComVsxRepository : IVsxRepository
    {
        /// <summary>
        /// Compared with COMException.ErrorCode in GetVisualStudioInstances to detect that the
        /// installer COM class is not registered, which yields an empty instance list instead of an
        /// exception.
        /// </summary>
        private const int regDbEClassNotReg = -2147221164;
        /// <summary>
        /// Product ids accepted by IsSupported, compared case-insensitively; an instance with any
        /// other product id is left out of every query.
        /// </summary>
        private static readonly ISet<string> vs17Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft.VisualStudio.Product.Enterprise",
            "Microsoft.VisualStudio.Product.Professional",
            "Microsoft.VisualStudio.Product.Community"
        };
        /// <summary>
        /// Installers from instances at or above this version are passed the extra /p switch in
        /// CreateInstallVsxTask.
        /// </summary>
        private readonly Version prerequisitesRequiredSwitchAvailableVersion = new Version("15.3");

        public bool IsVisualStudioInstalled(string visualStudioVersionString)
        {
            // Version.Parse throws on a malformed string. Only the major part is compared, so
            // "15.9" matches any installed 15.x instance.
            var visualStudioVersion = Version.Parse(visualStudioVersionString);
            return visualStudioInstances.Value.Any(instance => MatchMajorVersion(instance, visualStudioVersion));
        }

        public bool IsVsxInstalled(string vsVersionString, VsxPackage package, Version minimalVersion)
        {
            return false;
        }

        public Version GetVsxInstalledVersion(string vsVersion, VsxPackage package)
        {
            return null;
        }

        public Version GetVsUpdateVersion(Version packageRequiredVsSkuVersion)
        {
            // Takes the highest installation version among instances with the same major version.
            // Enumerable.Max over reference types returns null when nothing matches, so callers
            // get null rather than an exception.
            return visualStudioInstances.Value
                .Where(i => MatchMajorVersion(i, packageRequiredVsSkuVersion))
                .Select(i => ParseVersion(i.GetInstallationVersion()))
                .Max();
        }

        private bool MatchMajorVersion(ISetupInstance2 instance, Version vsVersion)
        {
            return ParseVersion(instance.GetInstallationVersion()).Major == vsVersion.Major;
        }

        private static ISetupInstance2[] GetVisualStudioInstances()
        {
            // Instances are fetched one at a time. Instances that do not implement ISetupInstance2
            // or fail IsSupported are skipped. The detailed dump runs only when information
            // tracing is on.
            TraceUtility.TraceInformation("Retrieving Visual Studio instances using installer COM API.");

            try
            {
                var setupConfiguration = new SetupConfiguration();
                var enumInstances = setupConfiguration.EnumInstances();

                int count;
                // Next refills this one-element buffer on each call, and count reports how many
                // entries it fetched, so 0 ends the loop.
                var instances = new ISetupInstance[1];
                var result = new List<ISetupInstance2>(8);

                // Priming fetch; the loop body repeats the call at its end so that count is always
                // fresh when the while condition is tested.
                enumInstances.Next(1, instances, out count);
                while (count > 0)
                {
                    var instance = instances[0] as ISetupInstance2;
                    var displayName = instances[0].GetInstallationName() ?? "no installation name";

                    if (instance == null)
                    {
                        TraceUtility.TraceInformation($"Found instance that cannot be casted to ISetupInstance2: {displayName}");
                    }
                    else
                    {
                        if (IsSupported(instance))
                        {
                            result.Add(instance);
                        }
                    }
                    enumInstances.Next(1, instances, out count);
                }

                if (TraceUtility.TraceInformationEnabled)
                {
                    if (result.Count > 0)
                    {
                        TraceUtility.TraceInformation("Visual Studio instances:");
                        foreach (var instance in result)
                        {
                            TraceUtility.TraceInformation($"{instance.GetDisplayName(0) ?? "no display name"} ({instance.GetInstallationVersion() ?? "no version"}) - {instance.GetInstanceId()}");
                            TraceUtility.TraceInformation(instance.GetDescription(0) ?? "no description");
                            TraceUtility.TraceInformation(instance.GetInstallationPath() ?? "no installation path");
                            foreach (var package in instance.GetPackages())
                            {
                                TraceUtility.TraceInformation($"{package.GetId()} ({package.GetVersion()})");
                            }
                            TraceUtility.TraceInformation("-----------------------------");
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation("No Visual Studio instances found");
                    }
                }

                return result.ToArray();
            }
            catch (COMException ce)
            {
                // A missing installer registration yields an empty array, so version queries see
                // no instances. Other COM errors are rethrown.
                if (ce.ErrorCode == regDbEClassNotReg)
                {
                    TraceUtility.TraceInformation("Installer COM API not found");
                    TraceUtility.TraceInformation(ce.ToString());
                    return new ISetupInstance2[0];
                }

                throw;
            }
            catch (Exception ex)
            {
                // Traced before rethrowing because the Lazy wrapper caches the exception, so every
                // later access to the instance list rethrows it.
                TraceUtility.TraceInformation(ex.ToString());
                throw;
            }
        }

        private static Version ParseVersion(string versionString)
        {
            Version result;
            // Null or malformed strings become 0.0.0.0. Such instances therefore sort lowest when
            // ordered by version.
            return Version.TryParse(versionString, out result) ? result : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution-and-publication mode. The COM
        /// enumeration therefore runs at most once per process, and its result or exception is
        /// shared by all repository objects.
        /// </summary>
        private static readonly Lazy<ISetupInstance2[]> visualStudioInstances = new Lazy<ISetupInstance2[]>(() => GetVisualStudioInstances());
        /// <summary>
        /// Only major version 15 is reported as supported.
        /// </summary>
        private static readonly Version[] supportedVisualStudioSkuVersions = new[] { new Version(15, 0) };
        public Version[] SupportedVisualStudioSkuVersions { get { return supportedVisualStudioSkuVersions; } }

        public IEnumerable<MissingPrerequisite> GetMissingPrerequisites([Required]VsxPackage vsxPackage)
        {
            TraceUtility.TraceInformation($"Checking prerequisites for {vsxPackage.Name}");
            var result = new List<MissingPrerequisite>();

            // Succeeds as soon as one matching instance has every prerequisite. Otherwise the
            // result gathers each missing prerequisite per instance. With no matching instances,
            // the empty list is returned.
            foreach (var instance in visualStudioInstances.Value.Where(i => MatchMajorVersion(i, vsxPackage.RequiredVsSkuVersion) && IsSupported(i)))
            {
                bool foundAll = true;

                TraceUtility.TraceInformation($"Checking {instance.GetDisplayName(0)} ({instance.GetInstanceId()})");

                foreach (var prerequisite in vsxPackage.Prerequisites)
                {
                    bool foundThis = false;
                    foreach (var package in instance.GetPackages())
                    {
                        // Ordinal comparison, so package ids must match exactly, including case.
                        if (package.GetId().Equals(prerequisite.Id, StringComparison.Ordinal))
                        {
                            foundThis = true;
                            break;
                        }
                    }

                    if (!foundThis)
                    {
                        foundAll = false;
                        TraceUtility.TraceInformation($"Prerequisite package {prerequisite.Id} not found for {instance.GetDisplayName(0)}, prerequisite considered as not installed.");
                        result.Add(new MissingPrerequisite(prerequisite, instance.GetDisplayName(0)));
                    }
                }

                // if all pass, no problem
                if (foundAll)
                {
                    // Any missing entries collected from earlier instances are discarded, since
                    // one fully equipped instance is enough. An empty prerequisite list also lands
                    // here, on the first matching instance.
                    return Enumerable.Empty<MissingPrerequisite>();
                }
            }

            return result;
        }

        public IProgressTask CreateInstallVsxTask(VsxPackage package, bool hideTask)
        {
            TraceUtility.TraceInformation("ComVsxRepository: Searching for best VsixInstaller.exe path.");
            // Uses the same instance filter as GetMissingPrerequisites, so the installer targets
            // exactly the instances that were checked.
            var instances = visualStudioInstances.Value
                .Where(i => MatchMajorVersion(i, package.RequiredVsSkuVersion) && IsSupported(i))
                .ToArray();

            // ResolvePath resolves the relative path against the instance's installation path.
            // Sorting by descending version puts the newest instance's installer first.
            var potentialInstallerPaths = instances
                .Select(i => new { installerPath = i.ResolvePath(@"Common7\IDE\VSIXInstaller.exe"), version = ParseVersion(i.GetInstallationVersion()) })
                .OrderByDescending(i => i.version)
                .ToArray();

            if (TraceUtility.TraceInformationEnabled)
            {
                TraceUtility.TraceInformation("ComVsxRepository: searching for VsixInstaller.exe on these paths");
                if (potentialInstallerPaths.Any())
                {
                    // Aggregate without a seed throws on an empty sequence, hence the Any guard.
                    TraceUtility.TraceInformation(potentialInstallerPaths.Select(i => string.Format("{0}: {1}", i.version, i.installerPath)).Aggregate((l, r) => l + Environment.NewLine + r));
                }
                else
                {
                    TraceUtility.TraceInformation("no Visual Studio instances found");
                }
            }

            var installerInstance = potentialInstallerPaths.FirstOrDefault();
            if (installerInstance == null)
            {
                TraceUtility.TraceInformation("no path is valid");
                throw new InvalidOperationException("Cannot find path to a Visual Studio extension installer.");
            }

            // The instances array cannot be empty here, because installerInstance was found. For
            // two instances the ids are joined as "a,b".
            string ids = instances.Select(i => i.GetInstanceId()).Aggregate((l, r) => l + "," + r);
            if (installerInstance.version >= prerequisitesRequiredSwitchAvailableVersion)
            {
                return new InstallVsxTask(package, hideTask, installerInstance.installerPath, string.Format("/p /instanceIds:{0}", ids));
            }
            return new InstallVsxTask(package, hideTask, installerInstance.installerPath, string.Format("/instanceIds:{0}", ids));
        }

        private static bool IsSupported(ISetupInstance2 instance)
        {
            // The null-conditional operator covers an instance that reports no product. Such an
            // instance is rejected and traced.
            var productId = instance.GetProduct()?.GetId();
            if (productId == null)
            {
                TraceUtility.TraceInformation($"Cannot get product id for {instance.GetInstallationName() ?? "no installation name"}");
                return false;
            }

            if (!vs17Editions.Contains(productId))
            {
                TraceUtility.TraceInformation($"{instance.GetInstallationName() ?? "no installation name"}: {productId} is not supported");
                return false;
            }

            return true;
        }
    }
}
