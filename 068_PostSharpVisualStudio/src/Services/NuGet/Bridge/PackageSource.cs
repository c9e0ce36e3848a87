/*
 * Bridge to a NuGet package source that exposes only its Source string.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.PackageSource, NuGet.Core" )]
    interface PackageSource
    {
        string Source { get; } 
    }
}
