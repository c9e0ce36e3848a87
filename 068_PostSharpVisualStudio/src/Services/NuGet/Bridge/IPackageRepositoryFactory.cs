/*
 * Bridge to NuGet's repository factory: CreateRepository turns a source string into a bridged
 * IPackageRepository.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.IPackageRepositoryFactory, NuGet.Core" )]
    interface IPackageRepositoryFactory
    {
        IPackageRepository CreateRepository( string source );
    }
}
