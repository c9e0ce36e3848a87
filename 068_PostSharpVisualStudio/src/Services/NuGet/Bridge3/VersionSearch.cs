/*
 * Finds the NuGet package version that best fits a version range by querying several package
 * sources in parallel. Each source is read through the NuGet v3 protocol, with its log routed to
 * the host trace. Results from all sources are merged without duplicates, and the range picks the
 * best match from that merged list.
 */
using NuGet.Logging;
using NuGet.Protocol.Core.Types;
using NuGet.Protocol.Core.v3;
using NuGet.Versioning;
using PostSharp.HQ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.NuGet.Bridge3
{
    /// <summary>
    /// Adapts NuGet logging to TraceUtility; debug, verbose and information messages all go to the
    /// information level.
    /// </summary>
    class TraceLogger : ILogger
    {
        public void LogDebug( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        public void LogError( string data )
        {
            TraceUtility.TraceError( data );
        }

        public void LogInformation( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        public void LogVerbose( string data )
        {
            TraceUtility.TraceInformation( data );
        }

        public void LogWarning( string data )
        {
            TraceUtility.TraceWarning( data );
        }
    }

    public class VersionSearch
    {
        public async Task<NuGetVersion> FindBestVersion( string packageId, VersionRange specification, IEnumerable<string> packageSources, CancellationToken cancellationToken )
        {
            var availableVersions = await this.GetVersions( packageSources, packageId, cancellationToken );

            if (availableVersions == null)
            {
                return null;
            }
            else
            {
                return this.SelectVersion( availableVersions, specification );
            }
        }

        private NuGetVersion SelectVersion( IEnumerable<NuGetVersion> availableVersions, VersionRange specification )
        {
            return specification.FindBestMatch( availableVersions );
        }

        private async Task<NuGetVersion[]> GetVersions( IEnumerable<string> urls, string packageId, CancellationToken cancellationToken )
        {
            // One query per source starts at once, and ToArray forces every query to start before
            // the wait begins.
            var tasks = urls.Select( url => this.GetVersions( url, packageId, cancellationToken ) ).ToArray();

            await Task.WhenAll( tasks );

            // Reading Result does not block here because WhenAll has already finished, and
            // Distinct drops a version that several sources offer.
            return tasks.SelectMany( task => task.Result ).Distinct().ToArray();
        }

        private async Task<NuGetVersion[]> GetVersions( string url, string packageId, CancellationToken cancellationToken )
        {
            try
            {
                var repository = Repository.Factory.GetCoreV3( url );
                var findPackageResource = await repository.GetResourceAsync<FindPackageByIdResource>( cancellationToken );
                findPackageResource.Logger = new TraceLogger();

                return (await findPackageResource.GetAllVersionsAsync( packageId, cancellationToken )).ToArray();
            }
            catch ( Exception )
            {
                return new NuGetVersion[0];
            }
        }
    }
}
