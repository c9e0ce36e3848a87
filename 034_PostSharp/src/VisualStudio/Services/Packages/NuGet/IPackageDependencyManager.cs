/*
 * Scans an MSBuild ProjectCollection for inconsistent package dependencies, mapping each affected
 * DTE project to a list of DependencySpec.
 */
using Microsoft.Build.Evaluation;
using Microsoft.Win32;
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services;
using System.Collections.Generic;
using EnvDte = EnvDTE;

namespace PostSharp.VisualStudio.Services.Packages.NuGet;

internal interface IPackageDependencyManager
{
    Dictionary<EnvDTE.Project, List<DependencySpec>> FindInconsistentPackageDependencies(ProjectCollection projectCollection);
}
