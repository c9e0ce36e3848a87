/*
 * Bridge to NuGet's source-provider extensions, which take the provider explicitly: ResolveSource
 * maps a source string through it, and enabled sources come back as untyped objects.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.PackageSourceProviderExtensions, NuGet.Core" )]
    interface PackageSourceProviderExtensions
    {
       string ResolveSource( IPackageSourceProvider provider, string source );
       IEnumerable<object> GetEnabledPackageSources( IPackageSourceProvider provider );
    }
}
