/*
 * Installs NuGet packages into a project and reports whether one is already installed, using
 * package-source, installer and installer-services references. InitializeAsync must run first: it
 * sets the availability flag, which stays false until then. An install turns the dependency's
 * optional minimum and maximum versions into a version range and searches the enabled sources for
 * the best match. The installer then receives that exact version. Failures whose exception type
 * name is in a fixed set are rethrown as UserException; all others pass through unchanged.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using NuGet.Versioning;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    [Synchronized]
    internal partial class NuGet3Adapter : AsyncInitializedObject, INugetAdapter
    {
        private readonly bool allowPrereleaseVersions;

        private IVsPackageSourceProvider packageSourceProvider;

        [Reference]
        private IVsPackageSourceProvider PackageSourceProvider
        {
            get => this.packageSourceProvider;
            set => this.packageSourceProvider = value;
        }

        private IVsPackageInstaller nuget2PackageInstaller;

        [Reference]
        private IVsPackageInstaller Nuget2PackageInstaller
        {
            get => this.nuget2PackageInstaller;
            set => this.nuget2PackageInstaller = value;
        }

        private IVsPackageInstallerServices nuget2PackageInstallerServices;

        [Reference]
        private IVsPackageInstallerServices Nuget2PackageInstallerServices
        {
            get => this.nuget2PackageInstallerServices;
            set => this.nuget2PackageInstallerServices = value;
        }

        /// <summary>
        /// Written only by InitializeAsync, so IsAvailable returns false before initialization has
        /// run.
        /// </summary>
        private bool isAvailable;

        public bool IsAvailable()
        {
            return this.isAvailable;
        }

        /// <summary>
        /// Initializes the current <see cref="NuGet3Adapter"/> object. This method return a <see cref="Task"/>
        /// representing the current operation.
        /// </summary>
        /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> allowing to abandon the current operation.</param>
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Only the source provider and the installer decide availability; the installer
                // services are not tested here, which is why IsPackageInstalled checks them
                // itself.
                this.isAvailable =
                    this.PackageSourceProvider != null && this.PackageSourceProvider != null &&
                    this.Nuget2PackageInstaller != null && this.Nuget2PackageInstaller != null;
            }
            catch (Exception e)
            {
                TraceUtility.TraceInformation("Exception in NuGet3Adapter.OnImportsSatisfied - NuGet3 is unavailable.");
                TraceUtility.TraceInformation(e.ToString());
                // Any failure while reading the references leaves the adapter marked unavailable
                // instead of failing initialization.
                this.isAvailable = false;
            }

            return Task.CompletedTask;
        }

        public async Task InstallPackageAsync(PsProjectInfo project, DependencySpec package, CancellationToken cancellationToken)
        {
            // The Select is lazy, so the sources are enumerated only when the version search walks
            // them.
            var sources = this.PackageSourceProvider.GetSources( true, false )
                              .Select(x => x.Value);

            try
            {
                // A bound that is given is inclusive and a missing bound leaves that side open: a
                // minimum of "1.2" with no maximum yields [1.2, ).
                var minVersion = package.MinVersion != null ? new NuGetVersion( package.MinVersion ) : null;
                var minInclusive = package.MinVersion != null;

                var maxVersion = package.MaxVersion != null ? new NuGetVersion( package.MaxVersion ) : null;
                var maxInclusive = package.MaxVersion != null;

                var versionRange = new VersionRange(
                    minVersion,
                    minInclusive,
                    maxVersion,
                    maxInclusive,
                    new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest),
                    null);

                // A null result means no version in the range exists on any source; that
                // UserException is caught by the general handler below and is wrapped only if its
                // type name is in the set.
                var version = await new VersionSearch().FindBestVersionAsync( package.Name, versionRange, sources, cancellationToken );
                if (version == null)
                {
                    throw new UserException(string.Format("Package {0} cannot be found.", package.Name));
                }

                // The resolved version is passed as an exact string, so the installer does not
                // resolve the range again.
                this.Nuget2PackageInstaller.InstallPackage( null, project.DteProject, package.Name, version.ToString(), false, false );
            }
            catch (AggregateException e)
            {
                if (e.InnerExceptions.All(IsUserException))
                {
                    // When every inner exception qualifies, their messages are joined with ". ",
                    // so "A" and "B" become "A. B".
                    throw new UserException(e.InnerExceptions.Select(x => x.Message).Aggregate((l, r) => l + ". " + r),
                        e);
                }

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            catch (Exception e)
            {
                if (IsUserException(e))
                {
                    throw new UserException(e.Message, e);
                }

                throw;
            }
        }

        public bool IsPackageInstalled(PsProjectInfo project, string id)
        {
            if (this.Nuget2PackageInstallerServices == null)
            {
                throw new UserException("IVsPackageInstallerServices not imported.");
            }

            return this.Nuget2PackageInstallerServices.IsPackageInstalled(project.DteProject, id);
        }

        /// <summary>
        /// Matched by full type name string, so these types need no assembly reference; exact names
        /// only, so derived types do not qualify.
        /// </summary>
        private static readonly ImmutableHashSet<string> userExceptions =
            ImmutableHashSet.Create(
                typeof(InvalidOperationException).FullName,
                "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException",
                "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException");

        private static bool IsUserException(Exception exception)
        {
            return userExceptions.Contains(exception.GetType().FullName);
        }
    }
}
