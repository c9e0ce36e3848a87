/*
 * Picks the best version of a package from several feeds. FindBestVersionAsync queries all feeds
 * concurrently and merges their distinct versions. It then lets the version range choose the best
 * match, and returns null when none fits. A feed that fails to be queried contributes an empty
 * list, so one broken source only removes its own versions from consideration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    public class NuGetVersionSearch
    {
        public async Task<NuGetVersion> FindBestVersionAsync(string packageId, VersionRange specification, IEnumerable<string> packageSources,
            CancellationToken cancellationToken)
        {
            var availableVersions = await GetVersionsAsync(packageSources, packageId, cancellationToken);

            if (availableVersions == null)
            {
                return null;
            }

            return SelectVersion(availableVersions, specification);
        }

        [CanBeNull]
        private NuGetVersion SelectVersion(IEnumerable<NuGetVersion> availableVersions, VersionRange specification)
        {
            // FindBestMatch returns null when no available version satisfies the range, including
            // when the merged list is empty.
            return specification.FindBestMatch(availableVersions);
        }

        private async Task<NuGetVersion[]> GetVersionsAsync(IEnumerable<string> urls, string packageId, CancellationToken cancellationToken)
        {
            // ToList starts every feed query once before awaiting. Without it, the lazy Select
            // would issue the queries a second time when SelectMany enumerates.
            var retrieveVersionsTasks = urls
                .Select(url => GetVersionsAsync(url, packageId, cancellationToken))
                .ToList();

            await Task.WhenAll(retrieveVersionsTasks);
            // Reading Result is non-blocking because WhenAll has completed. Distinct collapses
            // duplicates, so 1.0.0 listed on two feeds appears once.
            return retrieveVersionsTasks.SelectMany(task => task.Result).Distinct().ToArray();
        }

        private static async Task<NuGetVersion[]> GetVersionsAsync(string url, string packageId, CancellationToken cancellationToken)
        {
            try
            {
                // Each URL is treated as a NuGet v3 source.
                var v3PackageRetriever = await Repository.Factory
                    .GetCoreV3(url)
                    .GetResourceAsync<FindPackageByIdResource>(cancellationToken);

                var logger = new NuGetTraceUtilityLogger();
                // A fresh cache context is created for every feed query.
                var cacheContext = new SourceCacheContext();

                return (await v3PackageRetriever.GetAllVersionsAsync(packageId, cacheContext, logger, cancellationToken)) // iterator is not thread safe
                    .ToArray();
            }
            catch (Exception)
            {
                // Any exception, including one caused by cancellation, is turned into an empty
                // result, so a failure or cancellation never surfaces from this method.
                return new NuGetVersion[0];
            }
        }

    }
}
