/*
 * Copies one file out of a NuGet package (an OPC zip) into a target folder, as a step in the
 * wizard's progress sequence. The constructor only stores the package path, the part URI and the
 * folder; ExecuteAsync opens the package read-only, finds the part with that URI and streams it to
 * disk.
 */
using System.Linq;

namespace PostSharp.Settings.CommonTasks
{
    [PostSharp.Patterns.Threading.ImmutableAttribute()]
    public class ExtractNuGetPackageFileTask : PostSharp.Settings.Wizard.Progress.IProgressTask
    {
        private readonly System.String fileUriToUnpack;
        private readonly System.String packageFileFullName;
        private readonly System.String targetPath;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ExtractNuGetPackageFileTask(System.String packageFileFullName, System.String fileUriToUnpack, System.String targetPath)
        {
            this.packageFileFullName = packageFileFullName;
            this.fileUriToUnpack = fileUriToUnpack;
            this.targetPath = targetPath;
            // Caption is the last segment of the part URI, e.g. "/lib/net45/a.dll" gives "a.dll",
            // the same name later written under targetPath.
            this.Caption = System.IO.Path.GetFileName(fileUriToUnpack);
        }

        public System.String Caption { get; }

        public System.Boolean IsLongRunning
        {
            get
            {
                return false;
            }
        }

        public System.Threading.Tasks.Task ExecuteAsync(PostSharp.Settings.Wizard.Progress.IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken)
        {
            using (var package = System.IO.Packaging.Package.Open(this.packageFileFullName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                
                var partUri = new System.Uri(this.fileUriToUnpack, System.UriKind.Relative);
                // SingleOrDefault gives null when no part URI equals partUri, and throws if more
                // than one does.
                var part = package.GetParts().SingleOrDefault(x => x.Uri == partUri);
                var targetFile = System.IO.Path.Combine(this.targetPath, System.IO.Path.GetFileName(this.fileUriToUnpack));

                // A missing part is not an error: nothing is written and the task still completes.
                if (part != null)
                {
                    // File.Create replaces any existing file at targetFile.
                    using (var partStream = part.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    using (var targetStream = System.IO.File.Create(targetFile))
                    {
                        var buffer = new byte[4096];
                        int readBytes;
                        while ((readBytes = partStream.Read(buffer, 0, buffer.Length)) > 0)
                            targetStream.Write(buffer, 0, readBytes);
                    }
                }
            }

            // All work above runs synchronously, so an already-completed task is returned.
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
