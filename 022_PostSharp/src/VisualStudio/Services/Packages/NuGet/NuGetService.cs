/*
 * Checks, resolves and installs NuGet package dependencies for Visual Studio projects through the
 * Visual Studio NuGet services. Initialization marks the service available only when the package
 * source provider, installer and installer-services properties are all non-null. Every public
 * method first throws OperationCanceledException if initialization has not finished or NuGet is
 * unavailable. Installation skips packages already present, requires a saved solution, turns the
 * dependency's bounds into a version range, searches the enabled sources for a match and installs
 * it. Failures of a few known exception types are rewrapped as UserException.
 */
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.LanguageServices;
using NuGet.VisualStudio;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages.NuGet{[PostSharp.Patterns.Threading.ThreadAffine]internal sealed class NuGetService : AsyncInitializedObject, INuGetService{private static readonly ImmutableHashSet<string> userExceptions = ImmutableHashSet.Create<string>("System.InvalidOperationException", "Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException", "Microsoft.TeamFoundation.VersionControl.Client.VersionControlException", "NuGet.Protocol.Core.Types.FatalProtocolException");private readonly PostSharpVersionResolver versionResolver;private bool isAvailable;private VisualStudioWorkspace RoslynWorkspace {get;set;}private IVsPackageSourceProvider PackageSourceProvider {get;set;}private IVsPackageInstaller Nuget2PackageInstaller {get;set;}private IVsPackageInstallerServices Nuget2PackageInstallerServices {get;set;}protected override System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken cancellationToken) {
try {
isAvailable = PackageSourceProvider != null && Nuget2PackageInstaller != null && Nuget2PackageInstallerServices != null;
} catch (Exception e) {PostSharp.Settings.TraceUtility.TraceInformation("Exception in NuGetService initialization - NuGet Package Manager is unavailable.");
PostSharp.Settings.TraceUtility.TraceInformation(e.ToString());
// Any failure during the check leaves the service unavailable rather than failing initialization.
isAvailable = false;
}
return System.Threading.Tasks.Task.CompletedTask;
}private void ThrowIfNotInitializedOrNotAvailable() {
if (!IsInitialized)throw new System.OperationCanceledException("NuGet Service is not initialized yet.");
if (!isAvailable)throw new System.OperationCanceledException("NuGet Package Manager is not available.");
}public async System.Threading.Tasks.Task<DependencySpec> ResolvePackageAsync([PostSharp.Patterns.Contracts.Required] DependencySpec package, [PostSharp.Patterns.Contracts.Required] PsProjectInfo project, bool includeMaxVersion, System.Threading.CancellationToken cancellationToken) {
ThrowIfNotInitializedOrNotAvailable();
Version maxExistingVersion = (await versionResolver.ResolveVersionAsync(package, project, cancellationToken)); 
 
// A null version means the resolver found nothing to cap the dependency with, so the spec is
// returned unchanged.
if (maxExistingVersion == null)return package;
// The caller's includeMaxVersion flag is passed through to WithMaxVersion.
return package.WithMaxVersion(maxExistingVersion, includeMaxVersion);
}public async System.Threading.Tasks.Task<PostSharp.Settings.Wizard.Progress.IProgressTask> CreateInstallPackageTaskAsync(PsProjectInfo project, DependencySpec package, System.Threading.CancellationToken cancellationToken) {
ThrowIfNotInitializedOrNotAvailable();
IProgressTask packageWithMaxVersionTask = (await InstallPackageTask.CreateAsync(project, package, this, cancellationToken)); 
 
return packageWithMaxVersionTask;
}public async System.Threading.Tasks.Task InstallPackageAsync(PsProjectInfo project, DependencySpec package, System.Threading.CancellationToken cancellationToken) {
ThrowIfNotInitializedOrNotAvailable();
// Returning here means an installed package never triggers the saved-solution check or a source
// search.
if (IsPackageInstalled(project, package))return;
if (!RoslynWorkspace.CurrentSolution.IsSaved())throw new PostSharp.Sdk.UserException("This operation can not be completed until the solution has been saved.");
 
// The arguments ask for unofficial sources but not disabled ones; only each source's value is
// kept, not its name.
var sources = PackageSourceProvider.GetSources(true, false).Select(x => x.Value); 
 try {
var minVersion = package.MinVersion != null ? new NuGetVersion(package.MinVersion) : null; 
// Each bound is inclusive exactly when it is present, e.g. MinVersion "1.0" and MaxVersion "2.0"
// give [1.0, 2.0], while two null bounds leave the range open.
var minVersionInclude = package.MinVersion != null; 
var maxVersion = package.MaxVersion != null ? new NuGetVersion(package.MaxVersion) : null; 
var maxVersionInclude = package.MaxVersion != null; 
            
// The float behaviour is set to AbsoluteLatest.
var versionRange = new VersionRange(minVersion, minVersionInclude, maxVersion, maxVersionInclude, new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest));
 
var nuGetVersionSearch = new NuGetVersionSearch(); 
var result = (await nuGetVersionSearch.FindBestVersionAsync(package.Name, versionRange, sources, cancellationToken)); 
// A null result means no source had a version inside the range.
if (result == null)throw new PostSharp.Sdk.UserException(string.Format("Package {0} cannot be found.", package.Name));
// The null first argument is the source parameter, and ignoreDependencies is false, so the
// package's dependencies are installed as well.
Nuget2PackageInstaller.InstallPackage(null, project.DteProject, package.Name, result.ToString(), false);
} catch (AggregateException ex) {if (ex.InnerExceptions.All(IsUserException))throw new PostSharp.Sdk.UserException(ex.InnerExceptions.Select(x => x.Message).Aggregate((l, r) => l + ". " + r), ex);
// Reached when at least one inner exception is outside the listed types, so the aggregate is
// rethrown unchanged; otherwise their messages were joined with ". ".
throw;
} catch (Exception ex) {if (IsUserException(ex))throw new PostSharp.Sdk.UserException(ex.Message, ex);
throw;
}
}public bool IsPackageInstalled(PsProjectInfo project, DependencySpec package) {
ThrowIfNotInitializedOrNotAvailable();
// Projects with a packages.config are checked by scanning its package elements, with false as the
// default result.
if (PackagesConfigHelpers.HasPackagesConfig(project.DteProject))return PackagesConfigHelpers.ProcessPackageElements<bool>(project.DteProject, package, false, e => true);
// Other projects are checked by package name only, so any installed version counts.
return Nuget2PackageInstallerServices.IsPackageInstalled(project.DteProject, package.Name);
}private static bool IsUserException(System.Exception exception) {
// The comparison uses the exact runtime type name, so subclasses of a listed type do not match.
return userExceptions.Contains(exception.GetType().FullName);
}
}}
