/*
 * Installs a NuGet package into a Visual Studio project by finding the best version inside the
 * package's version range across the enabled package sources, then passing that exact version to
 * the installer service. Both services are imported lazily through MEF. OnImportsSatisfied forces
 * them once to set the availability flag. Callers should check IsAvailable before InstallPackage,
 * which dereferences both imports without checks. Failures whose exception type name is in a fixed
 * set are rethrown as UserException; every other failure propagates unchanged through the returned
 * task.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Immutable;
using System.Linq;
using EnvDTE;
using NuGet.VisualStudio;
using NuGet.Versioning;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet.Bridge3;
using Task = System.Threading.Tasks.Task;
using PostSharp.Sdk;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [Export(typeof(INugetAdapter)), Synchronized]
    internal class NuGet3Adapter : INugetAdapter, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Captured once per instance; when true, the version search also considers prerelease
        /// versions even without an upper bound.
        /// </summary>
        readonly bool allowPrereleaseVersions = ApplicationInfo.IsPrerelease;

        [Reference]
        [Import(AllowDefault = true)] private Lazy<IVsPackageSourceProvider> packageSourceProvider;

        [Reference]
        [Import(typeof (IVsPackageInstaller), AllowDefault = true)] private Lazy<IVsPackageInstaller> nuget2PackageInstaller;

        /// <summary>
        /// Matched by exact full type name, so subclasses of these types are not treated as user
        /// exceptions.
        /// </summary>
        private static readonly ImmutableHashSet<string> userExceptions = ImmutableHashSet.Create(
            "System.InvalidOperationException",
            "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException",
            "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException");

        private bool isAvailable;

        public bool IsAvailable()
        {
            return this.isAvailable;
        }

        public Task InstallPackage(Project project, DependencySpec package, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Unofficial sources are included and disabled ones are skipped. This runs before
                // the try, so a failure here is never converted to UserException.
                IEnumerable<string> packageSources = this.packageSourceProvider.Value.GetSources( /* includeUnOfficial */true, /* includeDisabled */false).Select(x => x.Value);

                try
                {
                    NuGetVersion minVersion = package.MinVersion != null ? new NuGetVersion( package.MinVersion ) : null;
                    bool hasMinBound = package.MinVersion != null;
                    NuGetVersion maxVersion = package.MaxVersion != null ? new NuGetVersion(package.MaxVersion) : null;
                    bool hasMaxBound = package.MaxVersion != null;
                    bool hasAbsoluteMaxVersion = maxVersion != null;

                    // Null leaves prerelease handling to VersionRange's default. Example:
                    // MinVersion "5.0", no MaxVersion, release build gives null; adding MaxVersion
                    // "6.0" gives true.
                    bool? includePrerelease = (allowPrereleaseVersions || hasAbsoluteMaxVersion) ? true : (bool?) null;

                    // Each bound that is present is inclusive, and the float behaviour asks for
                    // the highest version in the range.
                    VersionRange versionRange = new VersionRange( minVersion, hasMinBound, maxVersion, hasMaxBound, includePrerelease, new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest), null);
                    VersionSearch search = new VersionSearch();
                    // The search blocks synchronously on the thread-pool thread that Task.Run
                    // provides.
                    NuGetVersion version = search.FindBestVersion(package.Name, versionRange, 
                        packageSources, CancellationToken.None).GetAwaiter().GetResult();
                    if (version == null)
                    {
                        throw new UserException(string.Format("Package {0} cannot be found.", package.Name));
                    }
                    // A null source lets the installer use its configured sources. The final false
                    // means dependencies are installed too.
                    this.nuget2PackageInstaller.Value.InstallPackage(null, project, package.Name, version.ToString(), false);
                }
                catch(AggregateException ex)
                {
                    // Converted only when every inner exception is a user exception; messages are
                    // joined, e.g. "A" and "B" become "A. B".
                    if (ex.InnerExceptions.All(IsUserException))
                    {
                        var message = ex.InnerExceptions.Select(x => x.Message).Aggregate((l, r) => l + ". " + r);
                        throw new UserException(message, ex);
                    }

                    throw;
                }
                catch (Exception ex)
                {
                    // The UserException thrown above is not in the set, so it reaches the plain
                    // rethrow and keeps its own message.
                    if (IsUserException(ex))
                    {
                        throw new UserException(ex.Message, ex);
                    }

                    throw;
                }
            });
        }

        private static bool IsUserException(Exception exception)
        {
            return userExceptions.Contains(exception.GetType().FullName);
        }

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            try
            {
                // Reading Value creates the imported service here, so a contract mismatch surfaces
                // now rather than during installation.
                this.isAvailable = this.packageSourceProvider != null && this.packageSourceProvider.Value != null
                                   && this.nuget2PackageInstaller != null && this.nuget2PackageInstaller.Value != null;
            }
            catch (CompositionContractMismatchException)
            {
                this.isAvailable = false;
            }

        }
    }
}
