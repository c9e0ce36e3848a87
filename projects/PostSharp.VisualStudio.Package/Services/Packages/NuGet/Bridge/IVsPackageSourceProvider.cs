using System.Collections.Generic;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

/* Type mappings */
// The package manager's source list, as the NuGet 3 adapter calls it; in no part (the bridge of 034 redeclares the
// package manager's other interfaces the same way, its assembly being the IDE's).
[TypeMapping("NuGet.VisualStudio.IVsPackageSourceProvider, NuGet.VisualStudio")]
internal interface IVsPackageSourceProvider
{
    /// <summary>Gets the package sources, as pairs of name and URL.</summary>
    IEnumerable<KeyValuePair<string, string>> GetSources(bool includeUnOfficial, bool includeDisabled);
}
