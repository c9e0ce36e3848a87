/*
 * Finds the NuGet package version that best satisfies a version range by querying several package
 * sources at once. FindBestVersion starts one query per source URL through the NuGet v3 client,
 * merges the returned versions and removes duplicates, then lets the range pick its best match. A
 * source that fails for any reason adds no versions rather than failing the search. The NuGet
 * client's log output is routed to the tracing utility.
 */
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Logging;
using NuGet.Protocol.Core.v3;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3
{
    /// <summary>
    /// Debug, verbose and information messages all become information-level trace output; only
    /// warnings and errors keep their own level.
    /// </summary>
    internal class TraceLogger : ILogger
    {
        public void LogDebug(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogError(string data)
        {
            TraceUtility.TraceError(data);
        }

        public void LogInformation(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogVerbose(string data)
        {
            TraceUtility.TraceInformation(data);
        }

        public void LogWarning(string data)
        {
            TraceUtility.TraceWarning(data);
        }
    }

    public class VersionSearch
    {
        public async Task<NuGetVersion> FindBestVersion(string packageId, VersionRange specification, IEnumerable<string> packageSources,   CancellationToken cancellationToken )
        {
            var availableVersions = await GetVersions( packageSources, packageId, cancellationToken );
            if ( availableVersions == null )
            {
                return null;
            }
            else
            {
                return SelectVersion(availableVersions, specification);
            }

            
        }

        private NuGetVersion SelectVersion( IEnumerable<NuGetVersion> availableVersions, VersionRange specification )
        {
            // FindBestMatch applies the range's own preference rules and returns null when no
            // candidate falls inside the range; for example, range [2.0,3.0) over {1.5, 3.1}
            // yields null.
            return specification.FindBestMatch( availableVersions);
        }

        private async Task<NuGetVersion[]> GetVersions(IEnumerable<string> urls, string packageId, CancellationToken cancellationToken)
        {
            var retrieveVersionsTasks = urls.Select(url => GetVersions(url, packageId, cancellationToken)).ToArray();
            await Task.WhenAll(retrieveVersionsTasks);
            // Results are read only after WhenAll completes, so Result does not block here;
            // Distinct makes a version listed by two feeds count once.
            return retrieveVersionsTasks.SelectMany(task => task.Result).Distinct().ToArray();   
        }

        private async Task<NuGetVersion[]> GetVersions(string url, string packageId, CancellationToken cancellationToken)
        {
            try { 
                var repository = Repository.Factory.GetCoreV3(url);
                var findPackageById = await repository.GetResourceAsync<FindPackageByIdResource> (cancellationToken);
                findPackageById.Logger = new TraceLogger();
                var versions = await findPackageById.GetAllVersionsAsync( packageId, cancellationToken );
                return versions.ToArray();
            }
            catch ( Exception _ )
            {
                return new NuGetVersion[0];
            }
        }
    }
}
