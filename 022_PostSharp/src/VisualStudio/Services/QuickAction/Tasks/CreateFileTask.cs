/*
 * Copies a file kept beside the running assembly into a Visual Studio project as one progress
 * step, with a caption naming the file and project.
 */
using System.IO;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class CreateFileTask : IProgressTask
    {
        private readonly EnvDTE.Project project;
        private readonly string fileName;

        public CreateFileTask(EnvDTE.Project project, string fileName)
        {
            this.project = project;
            this.fileName = fileName;
        }

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // Cancellation is checked only here, before any work, so a started copy runs to the
            // end.
            cancellationToken.ThrowIfCancellationRequested();
            // The source file is looked up by fileName in the directory of the loaded assembly
            // file.
            var assemblyDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
            var path = Path.Combine(assemblyDirectory, fileName);
            var item = this.project.ProjectItems.AddFromFileCopy(path);
            // The same fileName string that located the source is written as the new item's
            // FileName property.
            item.Properties.Item("FileName").Value = fileName;
        }

        public string Caption => $"Create file {fileName} in project {this.project.Name}.";
        public bool IsLongRunning => false;
    }
}
