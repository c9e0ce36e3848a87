/*
 * Bridge to a NuGet package repository whose only member returns the packages as an untyped
 * IQueryable.
 */
using System.Linq;
using PostSharp.VisualStudio.Services.TypeForwarding;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge
{
    [TypeMapping( "NuGet.IPackageRepository, NuGet.Core" )]
    interface IPackageRepository
    {
        IQueryable GetPackages();
    }
}
