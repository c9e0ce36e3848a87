/*
 * Mapped installer services: IsPackageInstalled checks by id, IsPackageInstalledEx by id and
 * version string, both against a DTE project.
 */
using NuGet.Common;
using System;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

/* Type mappings */
[TypeMapping("NuGet.VisualStudio.IVsPackageInstallerServices, NuGet.VisualStudio")]
internal interface IVsPackageInstallerServices
{
    bool IsPackageInstalled(EnvDTE.Project project, string id);
    bool IsPackageInstalledEx(EnvDTE.Project project, string id, string versionString);
}
