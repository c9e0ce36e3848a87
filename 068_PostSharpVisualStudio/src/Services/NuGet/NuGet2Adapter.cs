/*
 * Installs NuGet packages into Visual Studio projects through NuGet services that MEF imports as
 * untyped objects and that are then wrapped in type-forwarding proxies. When imports are
 * satisfied, the adapter checks that every NuGet piece is present, registers NuGet's assemblies
 * with the forwarding service and builds the proxies. InstallPackage then runs on a thread-pool
 * task. It resolves the requested version range against an aggregate of all enabled package
 * sources and installs the exact version it found. Selected inner exceptions are turned into
 * UserException.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.HQ.Vsx;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Services.NuGet.Bridge;
using PostSharp.VisualStudio.Services.TypeForwarding;

using EnvDTE;

using EnvDTE80;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [Export(typeof(INugetAdapter))]
    [Synchronized]
    class NuGet2Adapter : IPartImportsSatisfiedNotification, INugetAdapter
    {
        [Reference]
        // ReSharper disable once InconsistentNaming
        IPackageRepositoryFactory packageRepositoryFactory;

        [Reference]
        IPackageSourceProvider packageSourceProvider;

        [Reference]
        IVsPackageInstaller packageInstaller;

        [Child]
        TypeForwardingService typeForwardingService = new TypeForwardingService();

        /// <summary>
        /// These are imported by contract name as plain objects, so there is no compile-time
        /// reference to NuGet. With AllowDefault the field stays null when NuGet is absent, and
        /// OnImportsSatisfied checks for that.
        /// </summary>
        [Reference]
        [Import("NuGet.VisualStudio.IVsPackageInstaller", AllowDefault = true)]
        private object packageInstallerObj;

        [Import("NuGet.IPackageRepositoryFactory", AllowDefault = true)]
        [Reference]
        // ReSharper disable once InconsistentNaming
        private object packageRepositoryFactoryObj;

        [Reference]
        [Import("NuGet.IPackageSourceProvider", AllowDefault = true)]
        private object packageSourceProviderObj;

        [Reference]
        [Import]
        private SVsServiceProvider serviceProvider;

        private readonly bool allowPrereleaseVersions;
        /// <summary>
        /// This is set only in OnImportsSatisfied, and IsAvailable returns its negation.
        /// </summary>
        private bool nugetMissing;

        /// <summary>
        /// Exceptions are matched by full type name, so the listed assemblies need not be loaded. A
        /// derived exception type with a different name does not match.
        /// </summary>
        static readonly System.Collections.Immutable.ImmutableHashSet<string> targetInvocationExceptionsForUser =
            System.Collections.Immutable.ImmutableHashSet.Create(
                "System.InvalidOperationException",
                "System.Runtime.InteropServices.COMException",
                "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException",
                "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException",
                "System.TimeoutException",
                "Microsoft.Build.Exceptions.InvalidProjectFileException",
                "System.Management.Automation.ExtendedTypeSystemException", // probable bug in NuGet
                "System.OutOfMemoryException");

        public NuGet2Adapter()
        {
            this.allowPrereleaseVersions = ApplicationInfo.IsPrerelease;
        }

        public bool IsAvailable()
        {
            return !this.nugetMissing;
        }

        public Task InstallPackage(Project project, DependencySpec package, CancellationToken cancellationToken)
        {
            // Any exception from InstallPackageImpl, including FileNotFoundException and
            // UserException, faults the returned task instead of being thrown to the caller.
            return Task.Run(() => this.InstallPackageImpl(project, package, cancellationToken));
        }

        private void InstallPackageImpl(Project project, DependencySpec package, CancellationToken cancellationToken)
        {
            IPackage packageToInstall = this.GetPackage(package);
            // GetPackage returns null when no package in any enabled source satisfies the name and
            // version range.
            if (packageToInstall == null) throw new FileNotFoundException(string.Format("Cannot find the package '{0}'", package));

            try
            {
                // The resolved version is passed as an exact string, so the installer receives a
                // single version rather than the range.
                this.packageInstaller.InstallPackage(this.GetPackageRepository(), project, packageToInstall.Id,
                    packageToInstall.Version.ToString(), false, false);
            }
            catch (TargetInvocationException tex)
            {
                // Only inner exceptions whose type is on the list become UserException with the
                // inner message. For anything else, the original TargetInvocationException is
                // rethrown unchanged.
                if (tex.InnerException != null && this.IsUserException(tex.InnerException))
                {
                    throw new UserException(tex.InnerException.Message, tex);
                }
                throw;
            }
        }

        private VersionSpec ToVersionSpec(Version minVersion, Version maxVersion)
        {
            // The spec is created through the forwarding service because the real VersionSpec type
            // lives in the NuGet assembly registered at import time.
            VersionSpec spec = typeForwardingService.CreateInstance<VersionSpec>();
            spec.MinVersion = typeForwardingService.CreateInstance<SemanticVersion>(minVersion);
            spec.IsMinInclusive = true;
            // For example, min 1.0 with max null gives the range [1.0, unbounded), while min 1.0
            // with max 2.0 gives [1.0, 2.0], inclusive at both ends.
            if (maxVersion != null)
            {
                spec.MaxVersion = typeForwardingService.CreateInstance<SemanticVersion>(maxVersion);
                spec.IsMaxInclusive = true;
            }

            return spec;
        }

        private IPackage GetPackage(DependencySpec package)
        {
            IPackageRepository packageRepository = this.GetPackageRepository();
            // Prerelease versions are allowed when the application itself is a prerelease, or when
            // the caller has pinned an upper bound.
            bool allowPrereleaseVersions = this.allowPrereleaseVersions || package.MaxVersion != null;
            return typeForwardingService.GetStaticProxy<PackageRepositoryExtensions>().FindPackage(
                packageRepository, package.Name, this.ToVersionSpec(package.MinVersion, package.MaxVersion),
                allowPrereleaseVersions, false);
        }

        private bool IsUserException(Exception e)
        {
            return targetInvocationExceptionsForUser.Contains(e.GetType().FullName);
        }

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            DTE2 dte2 = (DTE2) ServiceProviderHelper.GetServiceChecked(this.serviceProvider, typeof(SDTE));
            this.nugetMissing = this.packageInstallerObj == null || this.packageSourceProviderObj == null ||
                                this.packageRepositoryFactoryObj == null ||
                                VsxProcess.GetMissingNuGetPackages(dte2.Version).Any();
            // When anything is missing, the proxy fields are never assigned and stay null.
            if (this.nugetMissing) return;

            // Registering the factory's assembly and the assemblies of all its interfaces lets the
            // service resolve NuGet types such as IPackageRepository by name.
            typeForwardingService.AddAssembly(packageRepositoryFactoryObj.GetType().Assembly);
            foreach (Type type in packageRepositoryFactoryObj.GetType().GetInterfaces())
            {
                typeForwardingService.AddAssembly(type.Assembly);
            }

            this.packageRepositoryFactory =
                typeForwardingService.GetInstanceProxy<IPackageRepositoryFactory>(packageRepositoryFactoryObj);
            this.packageSourceProvider =
                typeForwardingService.GetInstanceProxy<IPackageSourceProvider>(packageSourceProviderObj);
            this.packageInstaller = typeForwardingService.GetInstanceProxy<IVsPackageInstaller>(packageInstallerObj);
        }

        private IPackageRepository GetPackageRepository()
        {
            // Sources whose Source string is null or empty are dropped before any repository is
            // created.
            var enabledPackageSources =
                typeForwardingService.GetStaticProxy<PackageSourceProviderExtensions>().GetEnabledPackageSources(this.packageSourceProvider).Select(
                    typeForwardingService.GetInstanceProxy<PackageSource>).Where(source => !string.IsNullOrEmpty(source.Source)).ToArray();
            // The array is typed with NuGet's own interface, and each element is unwrapped from
            // its proxy, so the AggregateRepository constructor receives a real NuGet array. With
            // no enabled sources, the array is empty.
            Array array = Array.CreateInstance(typeForwardingService.GetType("NuGet.IPackageRepository, NuGet.Core"), enabledPackageSources.Length);
            for (int index = 0; index < enabledPackageSources.Length; ++index)
            {
                IPackageRepository packageRepository = this.packageRepositoryFactory.CreateRepository(enabledPackageSources[index].Source);
                array.SetValue(TypeForwardingProxy.GetUnderlyingObject(packageRepository), index);
            }
            return typeForwardingService.CreateInstance<AggregateRepository>(array);
        }
    }
}
