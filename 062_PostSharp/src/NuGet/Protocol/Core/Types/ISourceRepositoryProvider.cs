/*
 * Supplies SourceRepository instances, either the configured set or one built for a given
 * PackageSource, optionally with an explicit FeedType.
 */
using System.Collections.Generic;
using NuGet.Configuration;

namespace NuGet.Protocol.Core.Types
{
    public interface ISourceRepositoryProvider
    {
        IEnumerable<SourceRepository> GetRepositories();
        SourceRepository CreateRepository(PackageSource source);
        SourceRepository CreateRepository(PackageSource source, FeedType type);
        IPackageSourceProvider PackageSourceProvider { get; }
    }
}
