/*
 * Describes one NuGet package download and the files to pull out of it, and creates the matching
 * progress tasks. The download task and every extract task share one temporary file path, so the
 * download must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PostSharp.HQ.CommonTasks;
using PostSharp.HQ.Wizard.Progress;

namespace PostSharp.HQ.Roslyn
{
    internal class NugetInstallTaskFactory
    {
        private readonly string tempFileName;
        private readonly List<string> urisToExtract = new List<string>();

        public NugetInstallTaskFactory( string packageId, string packageVersion )
        {
            this.Id = packageId;
            this.Version = packageVersion;
            // For example, package A at version 1.0 gives the file name A.1.0.nupkg and a package
            // URL ending in /A/1.0.
            this.FileName = string.Format( "{0}.{1}.nupkg", packageId, packageVersion );
            this.Uri = new Uri( string.Format( "https://www.nuget.org/api/v2/package/{0}/{1}", packageId, packageVersion ) );
            this.tempFileName = Path.GetTempFileName();
        }

        public string Id { get; private set; }

        public string Version { get; private set; }

        public Uri Uri { get; private set; }

        public string FileName { get; private set; }

        /// <summary>
        /// Returns this so that calls can be chained. Duplicate entries are kept, and each one gets
        /// its own extract task.
        /// </summary>
        public NugetInstallTaskFactory Extract( string uriToExtract )
        {
            this.urisToExtract.Add(uriToExtract);
            return this;
        }

        public IProgressTask CreateDownloadTask()
        {
            return new DownloadFileTask( this.Uri, this.tempFileName, this.FileName );
        }

        public IEnumerable<IProgressTask> CreateExtractTasks( string targetPath )
        {
            return this.urisToExtract.Select( u => new ExtractNugetPackageFileTask( this.tempFileName, u, targetPath ) );
        }
    }
}
