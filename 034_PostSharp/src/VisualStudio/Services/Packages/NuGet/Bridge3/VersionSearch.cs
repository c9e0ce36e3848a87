/*
 * Finds the best NuGet package version for a version range by querying several package sources at
 * once. Versions are fetched from all sources in parallel and merged without duplicates. NuGet's
 * own range logic then picks the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge3
{
	public class VersionSearch
	{
		public async Task<NuGetVersion> FindBestVersionAsync
		(
			string packageId,
			VersionRange specification, 
			IEnumerable<string> packageSources,
			CancellationToken cancellationToken)
		{
			var allVersions = await GetVersionsAsync(packageSources, packageId, cancellationToken);
			if (allVersions == null)
				return null;

			return SelectVersion(allVersions, specification);
		}

		private NuGetVersion SelectVersion(IEnumerable<NuGetVersion> availableVersions, VersionRange specification)
		{
			// FindBestMatch returns null when no available version falls inside the range.
			return specification.FindBestMatch(availableVersions);
		}

		private async Task<NuGetVersion[]> GetVersionsAsync(IEnumerable<string> urls, string packageId, CancellationToken cancellationToken)
		{
			// Each source URL gets its own request, and WhenAll waits for all of them. Each
			// per-source call absorbs its own exceptions, so reading Result afterwards does not
			// throw.
			var retrieveVersionsTasks = urls.Select(url => GetVersionsAsync(url, packageId, cancellationToken)).ToList();
			await Task.WhenAll(retrieveVersionsTasks);

			// merge all versions and exclude duplictes
			return retrieveVersionsTasks.SelectMany(task => task.Result).Distinct().ToArray();
		}

		private static async Task<NuGetVersion[]> GetVersionsAsync(string url, string packageId, CancellationToken cancellationToken)
		{
			try
			{
				var findPackageByIdResource = await Repository.Factory.GetCoreV3(url)
					.GetResourceAsync<FindPackageByIdResource>(cancellationToken);

				var logger = new TraceLogger();
				var cache = new SourceCacheContext();

				return (await findPackageByIdResource.GetAllVersionsAsync(packageId, cache, logger, cancellationToken)).ToArray();
			}
			catch (Exception)
			{
				// Any failure for this source, such as an unreachable feed, gives an empty list,
				// so the other sources still contribute their versions.
				return new NuGetVersion[0];
			}
		}
	}
}
