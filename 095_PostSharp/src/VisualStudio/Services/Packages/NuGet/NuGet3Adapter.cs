/*
 * Lets the extension install NuGet packages into a Visual Studio project and check whether one is
 * installed, through NuGet services imported lazily by MEF. When MEF reports the imports
 * satisfied, availability is computed once by forcing the source provider and installer, and
 * IsAvailable returns that cached result. InstallPackage works on a background task: it turns the
 * dependency's bounds into a version range, finds the best matching version across the provider's
 * sources, then installs exactly that version. Exceptions whose type appears in a fixed list are
 * rewrapped as UserException; all others propagate unchanged.
 */
using EnvDTE;
using NuGet.Versioning;
using NuGet.VisualStudio;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Synchronized]
    [Export(typeof(INugetAdapter))]
    internal class NuGet3Adapter : INugetAdapter, IPartImportsSatisfiedNotification
    {
        [Reference]
        [Import(AllowDefault = true)]
        private Lazy<IVsPackageSourceProvider> packageSourceProvider;

        [Import(typeof(IVsPackageInstaller), AllowDefault = true)]
        [Reference]
        private Lazy<IVsPackageInstaller> nuget2PackageInstaller;

        [Reference]
        [Import(typeof(IVsPackageInstallerServices), AllowDefault = true)]
        private Lazy<IVsPackageInstallerServices> nuget2PackageInstallerServices;

        /// <summary>
        /// Prerelease versions are always allowed when the running application is itself a
        /// prerelease build.
        /// </summary>
        private readonly bool allowPrereleaseVersions = ApplicationInfo.IsPrerelease;

        /// <summary>
        /// Compared by exact full type name, so these assemblies need not be referenced and
        /// subclasses of these types do not match.
        /// </summary>
        private static readonly ImmutableHashSet<string> userExceptions = ImmutableHashSet.Create(
            "System.InvalidOperationException",
            "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException",
            "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException");

        /// <summary>
        /// False until OnImportsSatisfied has run, since the field defaults to false.
        /// </summary>
        public bool IsAvailable()
            => this.isAvailable;

        public Task InstallPackage(Project project, DependencySpec package, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // This runs outside the try, so exceptions from reading the sources are not
                // translated to UserException.
                IEnumerable<string> sources = this.packageSourceProvider.Value.GetSources(true, false).Select(x => x.Value);

                try
                {
                    NuGetVersion minVersion = package.MinVersion != null
                        ? new NuGetVersion(package.MinVersion)
                        : null;
                    // A bound is inclusive only when given; a missing bound stays null and leaves
                    // that side open.
                    bool includeMinVersion = package.MinVersion != null;
                    NuGetVersion maxVersion = package.MaxVersion != null
                        ? new NuGetVersion(package.MaxVersion)
                        : null;
                    bool includeMaxVersion = package.MaxVersion != null;

                    // A stable build with no max yields null, leaving prerelease inclusion to
                    // VersionRange; any max bound forces prerelease on.
                    bool? includePrerelease = (this.allowPrereleaseVersions || maxVersion != null) ? true : (bool?) null;

                    VersionRange versionRange = new VersionRange(minVersion,
                        includeMinVersion, maxVersion, includeMaxVersion, includePrerelease: includePrerelease,
                        floatRange: new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest));

                    VersionSearch versionSearch = new VersionSearch();
                    // Blocks the pool thread until the search completes; the caller's cancellation
                    // token is not passed to the search.
                    NuGetVersion bestVersion =
                        versionSearch.FindBestVersion(package.Name, versionRange, sources, CancellationToken.None)
                            .GetAwaiter().GetResult();
                    // This UserException is not in the list, so the generic catch below rethrows
                    // it as is.
                    if (bestVersion == null)
                        throw new UserException($"Package {package.Name} cannot be found.");

                    // The resolved version is passed as an exact string; false means dependencies
                    // are installed too.
                    this.nuget2PackageInstaller.Value.InstallPackage(null, project, package.Name, bestVersion.ToString(), false);
                }
                catch (AggregateException exception)
                {
                    // Only when every inner exception qualifies; messages are joined, so "A" and
                    // "B" become "A. B".
                    if (exception.InnerExceptions.All(IsUserException))
                    {
                        throw new UserException(
                            exception.InnerExceptions.Select(x => x.Message).Aggregate((l, r) => l + ". " + r),
                            exception);
                    }

                    throw;
                }
                catch (Exception exception)
                {
                    if (IsUserException(exception))
                    {
                        throw new UserException(exception.Message, exception);
                    }

                    throw;
                }
            });
        }

        public bool IsPackageInstalled(Project project, string id)
        {
            // Throws instead of returning false when the installer services are missing.
            if (this.nuget2PackageInstallerServices?.Value == null)
                throw new UserException("IVsPackageInstallerServices not imported.");

            return this.nuget2PackageInstallerServices.Value.IsPackageInstalled(project, id);
        }

        private static bool IsUserException(Exception exception)
        {
            return userExceptions.Contains(exception.GetType().FullName);
        }

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            try
            {
                // Reading Value makes MEF create each export, which can throw, hence the try.
                this.isAvailable = this.packageSourceProvider != null && this.packageSourceProvider.Value != null
                                   && this.nuget2PackageInstaller != null && this.nuget2PackageInstaller.Value != null;
            }
            catch (Exception exception)
            {
                // A failure here is logged and treated as NuGet being unavailable rather than
                // failing composition.
                TraceUtility.TraceInformation("Exception in NuGet3Adapter.OnImportsSatisfied - NuGet3 is unavailable.");
                TraceUtility.TraceInformation(exception.ToString());
                this.isAvailable = false;
            }
        }

        private bool isAvailable;
    }
}
