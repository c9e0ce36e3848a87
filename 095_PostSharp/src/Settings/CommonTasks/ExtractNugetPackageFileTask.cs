/*
 * Copies one named part out of a NuGet package, opened read-only as an OPC package through
 * System.IO.Packaging, into a target directory. The whole copy runs synchronously inside Execute,
 * which then returns an already-completed task.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.CommonTasks
{
    [Immutable]
    public class ExtractNugetPackageFileTask : IProgressTask
    {
        private readonly string fileUriToUnpack;
        private readonly string packageFileFullName;
        private readonly string targetPath;

        public ExtractNugetPackageFileTask(string packageFileFullName, string fileUriToUnpack, string targetPath)
        {
            this.packageFileFullName = packageFileFullName;
            this.fileUriToUnpack = fileUriToUnpack;
            this.targetPath = targetPath;
            // The caption is the last path segment, so "lib/net45/A.dll" gives "A.dll".
            this.Caption = Path.GetFileName(fileUriToUnpack);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Caption { get; }

        public bool IsLongRunning => false;

        public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            using (var package = Package.Open(this.packageFileFullName, FileMode.Open, FileAccess.Read))
            {
                // Part URIs are matched by Uri equality, so the string must have the same form as
                // the part's URI.
                var relativeUri = new Uri(this.fileUriToUnpack, UriKind.Relative);
                
                // Null when no part matches; throws if several match.
                var part = package.GetParts().SingleOrDefault(x => x.Uri == relativeUri);

                // The part's folders are dropped, so the file lands directly in targetPath.
                var targetFile = Path.Combine( this.targetPath, Path.GetFileName(this.fileUriToUnpack ) );
                // A missing part writes nothing, yet the task still completes normally.
                if (part != null)
                {
                    using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (var fd = File.Create(targetFile))
                    {
                        byte[] buffer = new byte[4096];
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fd.Write(buffer, 0, count);
                        }
                    }
                }
            }

            // The copy has already finished, so a completed task is returned.
            return Task.FromResult(true);
        }
    }
}
