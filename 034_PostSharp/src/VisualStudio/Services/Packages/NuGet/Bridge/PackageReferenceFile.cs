/*
 * Mapped reference file whose GetPackageReferences returns a non-generic IEnumerable, so callers
 * cast each item.
 */
using System.Collections;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.PackageReferenceFile, NuGet.Core")]
internal interface PackageReferenceFile
{
    IEnumerable GetPackageReferences();
}
