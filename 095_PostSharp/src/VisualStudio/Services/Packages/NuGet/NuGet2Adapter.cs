/*
 * Installs NuGet packages into Visual Studio projects by reaching NuGet 2 services that MEF
 * imports as plain objects and wrapping them in typed proxies from a type-forwarding service. When
 * imports are satisfied, OnImportsSatisfied checks that all four services exist. If they do, it
 * registers the NuGet assemblies with the forwarding service and builds the proxies; if not,
 * IsAvailable reports false and no proxies are made. InstallPackage runs on a thread-pool task: it
 * finds the package in an aggregate repository built from the enabled sources, then asks the
 * installer to install it. Listed exception types that arrive wrapped in TargetInvocationException
 * are rethrown as UserException.
 */
namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using EnvDTE;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;
    using PostSharp.VisualStudio.Services.TypeForwarding;
    using Sdk;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    // Do not change this class to ThreadBound even if it might seem the right thing to do.
    // Some VS services might (will) be queried and blocking the caller thread can be dangerous.
    [Export( typeof( INugetAdapter ) )]
    [Synchronized]
    internal class NuGet2Adapter : IPartImportsSatisfiedNotification, INugetAdapter
    {
        /// <summary>
        /// Resolves NuGet types and creates proxies; it has no NuGet assemblies until
        /// OnImportsSatisfied adds them, so the methods below depend on that call having run.
        /// </summary>
        [Child]
        private readonly TypeForwardingService typeForwardingService = new TypeForwardingService();

        /// <summary>
        /// Imported by contract name as object with AllowDefault, so composition still succeeds
        /// without NuGet; a null Lazy or a null Value marks NuGet as missing.
        /// </summary>
        [Import( "NuGet.VisualStudio.IVsPackageInstaller", AllowDefault = true )]
        [Reference]
        private Lazy<object> packageInstallerObj;

        [Import( "NuGet.IPackageRepositoryFactory", AllowDefault = true )]
        [Reference]
        private Lazy<object> packageRepositoryFactoryObj;

        [Import( "NuGet.IPackageSourceProvider", AllowDefault = true )]
        [Reference]
        private Lazy<object> packageSourceProviderObj;

        [Import( "NuGet.VisualStudio.IVsPackageInstallerServices", AllowDefault = true )]
        [Reference]
        private Lazy<object> packageInstallerServicesObj;

        /// <summary>
        /// Read once in the constructor; when true, GetPackage always allows prerelease packages.
        /// </summary>
        private readonly bool allowPrereleaseVersions;

        /// <summary>
        /// Typed proxies, assigned only in OnImportsSatisfied when every import is present;
        /// otherwise they stay null.
        /// </summary>
        [Reference]
        private IPackageRepositoryFactory packageRepositoryFactory;
        [Reference]
        private IPackageSourceProvider packageSourceProvider;
        [Reference]
        private IVsPackageInstaller packageInstaller;
        [Reference]
        private IVsPackageInstallerServices packageInstallerServices;

        /// <summary>
        /// Stays false until OnImportsSatisfied runs.
        /// </summary>
        private bool nugetMissing;

        public NuGet2Adapter()
        {
            this.allowPrereleaseVersions = ApplicationInfo.IsPrerelease;
        }

        public bool IsAvailable() => !this.nugetMissing;

        /// <summary>
        /// Runs the install on the thread pool so the calling thread is not blocked while NuGet
        /// queries Visual Studio services.
        /// </summary>
        public Task InstallPackage(
            Project project,
            DependencySpec package,
            CancellationToken cancellationToken )
            => System.Threading.Tasks.Task.Run( () => this.InstallPackageImpl( project, package, cancellationToken ) );

        /// <summary>
        /// Goes straight to the proxy, which is assigned only when IsAvailable returns true.
        /// </summary>
        public bool IsPackageInstalled( Project project, string id ) => this.packageInstallerServices.IsPackageInstalled( project, id );

        private void InstallPackageImpl(
            Project project,
            DependencySpec package,
            CancellationToken cancellationToken )
        {
            try
            {
                // GetPackage and the install call each build their own repository through
                // GetPackageRepository, so the enabled sources are read twice.
                var packageToInstall = this.GetPackage( package );
                if ( packageToInstall == null ) throw new UserException( $"Cannot find the package '{package}'" );
                
                this.packageInstaller.InstallPackage(
                    this.GetPackageRepository(),
                    project,
                    packageToInstall.Id,
                    packageToInstall.Version.ToString(),
                    false,
                    false );
            }
            catch ( TargetInvocationException e )
            {
                // Only an inner exception whose exact full type name is in
                // targetInvocationExceptionsForUser becomes a UserException. Anything else,
                // including a TargetInvocationException with no inner exception, is rethrown
                // unchanged.
                if ( e.InnerException != null && this.IsUserException( e.InnerException ) )
                {
                    // Wrap to be able to jump to the error.
                    throw new UserException( e.InnerException.Message, e );
                }

                throw;
            }
        }

        /// <summary>
        /// Builds a range with both ends inclusive. For example, min 4.2 with no max gives v ≥ 4.2,
        /// while min 4.2 and max 4.3 gives 4.2 ≤ v ≤ 4.3.
        /// </summary>
        private VersionSpec ToVersionSpec( Version minVersion, Version maxVersion )
        {
            var spec = this.typeForwardingService.CreateInstance<VersionSpec>();
            spec.MinVersion = this.typeForwardingService.CreateInstance<SemanticVersion>( minVersion );
            spec.IsMinInclusive = true;

            if ( maxVersion != null )
            {
                spec.MaxVersion = this.typeForwardingService.CreateInstance<SemanticVersion>( maxVersion );
                spec.IsMaxInclusive = true;
            }

            return spec;
        }

        private IPackage GetPackage( DependencySpec package )
        {
            var repository = this.GetPackageRepository();

            // Prerelease versions are also searched whenever an upper bound is given, even if the
            // application is not a prerelease.
            var includePrerelease = this.allowPrereleaseVersions || package.MaxVersion != null;

            return
                this.typeForwardingService.GetStaticProxy<PackageRepositoryExtensions>()
                    .FindPackage( repository, package.Name, this.ToVersionSpec( package.MinVersion, package.MaxVersion ), includePrerelease, false );
        }

        /// <summary>
        /// Matches by full type name string, so types from assemblies not referenced here can be
        /// listed; subclasses of a listed type do not match.
        /// </summary>
        private bool IsUserException( Exception e ) => targetInvocationExceptionsForUser.Contains( e.GetType().FullName );

        private static readonly ImmutableHashSet<string> targetInvocationExceptionsForUser = ImmutableHashSet.Create(
            "System.InvalidOperationException", // e.g. staging service is not available
            "System.Runtime.InteropServices.COMException", // e.g. feature not supported
            "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException", // unauthorized
            "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException", // file could not be checked out
            "System.TimeoutException", // service timed out
            "Microsoft.Build.Exceptions.InvalidProjectFileException", // csproj has wrong content
            "System.Management.Automation.ExtendedTypeSystemException", // script has wrong type
            "System.OutOfMemoryException"
        );

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            this.nugetMissing = false;

            // The || chain tests each Lazy for null before reading its Value, and reading Value
            // creates the imported services here.
            this.nugetMissing = this.packageInstallerObj == null || this.packageSourceProviderObj == null ||
                                this.packageRepositoryFactoryObj == null || this.packageInstallerObj.Value == null ||
                                this.packageSourceProviderObj.Value == null || this.packageRepositoryFactoryObj.Value == null ||
                                this.packageInstallerServicesObj == null || this.packageInstallerServicesObj.Value == null;

            if ( this.nugetMissing ) return;

            // Registers the factory's assembly and the assemblies of its interfaces, so the
            // forwarding service can resolve the NuGet types that the proxies, static proxies and
            // GetType calls below need.
            this.typeForwardingService.AddAssembly( this.packageRepositoryFactoryObj.Value.GetType().Assembly );
            foreach ( var i in this.packageRepositoryFactoryObj.Value.GetType().GetInterfaces() )
            {
                this.typeForwardingService.AddAssembly( i.Assembly );
            }

            this.packageRepositoryFactory =
                this.typeForwardingService.GetInstanceProxy<IPackageRepositoryFactory>(
                    this.packageRepositoryFactoryObj.Value );
            this.packageSourceProvider =
                this.typeForwardingService.GetInstanceProxy<IPackageSourceProvider>(
                    this.packageSourceProviderObj.Value );
            this.packageInstaller =
                this.typeForwardingService.GetInstanceProxy<IVsPackageInstaller>(
                    this.packageInstallerObj.Value );
            this.packageInstallerServices =
                this.typeForwardingService.GetInstanceProxy<IVsPackageInstallerServices>(
                    this.packageInstallerServicesObj.Value );
        }

        private IPackageRepository GetPackageRepository()
        {
            // Takes the enabled sources, wraps each one in a PackageSource proxy and drops those
            // with a null or empty Source.
            var sources = this.typeForwardingService.GetStaticProxy<PackageSourceProviderExtensions>()
                .GetEnabledPackageSources( this.packageSourceProvider )
                .Select<object, PackageSource>( this.typeForwardingService.GetInstanceProxy<PackageSource> )
                    .Where( source => !string.IsNullOrEmpty( source.Source ) ).ToArray();

            // The array's element type is the real NuGet IPackageRepository, resolved by name, so
            // AggregateRepository can accept it. Its length equals the number of kept sources, so
            // it is empty when no sources remain.
            var repos = Array.CreateInstance( this.typeForwardingService.GetType("NuGet.IPackageRepository, NuGet.Core"), sources.Length );

            for ( var i = 0; i < sources.Length; i++ )
            {
                var repo = this.packageRepositoryFactory.CreateRepository( sources[i].Source );
                // Stores the underlying NuGet object rather than the proxy, because the array only
                // accepts the real repository type.
                repos.SetValue( TypeForwardingProxy.GetUnderlyingObject(repo), i );
            }

            // Builds one repository that searches every kept source.
            return this.typeForwardingService.CreateInstance<AggregateRepository>( repos );
        }
    }
}
