/*
 * Picks the package version that best satisfies a version range from the versions available across
 * several NuGet v3 feeds. All feeds are queried at the same time, and their results are merged
 * without duplicates. The range then chooses from that merged set, so a package published on two
 * feeds counts once.
 */
using NuGet.Protocol.Core.Types;
using NuGet.Protocol.Core.v3;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3
{
    public class VersionSearch
    {
        public async Task<NuGetVersion> FindBestVersion(
            string packageId,
            VersionRange specification,
            IEnumerable<string> packageSources,
            CancellationToken cancellationToken)
        {
            var availableVersions = await GetVersions(packageSources, packageId, cancellationToken);

            // FindBestMatch returns null when no version falls within the range.
            return availableVersions == null ? null : SelectVersion(availableVersions, specification);
        }

        private NuGetVersion SelectVersion(
            IEnumerable<NuGetVersion> availableVersions,
            VersionRange specification)
        {
            return specification.FindBestMatch(availableVersions);
        }

        private async Task<NuGetVersion[]> GetVersions(
            IEnumerable<string> urls,
            string packageId,
            CancellationToken cancellationToken)
        {
            var retrieveVersionsTasks = urls
                .Select(url => GetVersions(url, packageId, cancellationToken))
                .ToArray();

            // After WhenAll completes, reading task.Result below no longer blocks.
            await Task.WhenAll(retrieveVersionsTasks);

            return retrieveVersionsTasks
                .SelectMany(task => task.Result)
                .Distinct()
                .ToArray();
        }

        private async Task<NuGetVersion[]> GetVersions(
            string url,
            string packageId,
            CancellationToken cancellationToken)
        {
            // Any failure for one feed, such as an unreachable URL, is swallowed as an empty list.
            // The other feeds still contribute, and when every feed fails the overall result is
            // empty.
            try
            {
                var repository = Repository.Factory.GetCoreV3(url);
                var resource = await repository.GetResourceAsync<FindPackageByIdResource>(cancellationToken);

                // Routes NuGet's own messages for this lookup into the trace log.
                resource.Logger = new TraceLogger();
                var versions = await resource.GetAllVersionsAsync(packageId, cancellationToken);

                return versions.ToArray();
            }
            catch (Exception)
            {
                return new NuGetVersion[0];
            }
        }
    }
}
