/*
 * Includes one existing file in a Visual Studio project as a progress task; the constructor
 * captures project and path, and ExecuteAsync adds it synchronously through the automation model.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Project = EnvDTE.Project;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    class IncludeFileTask : IProgressTask
    {
        private readonly Project project;
        private readonly string filePath;

        public IncludeFileTask( Project project, string filePath )
        {
            this.project = project;
            this.filePath = filePath;
        }

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // Cancellation is checked only once, before the project changes.
            cancellationToken.ThrowIfCancellationRequested();
            this.project.ProjectItems.AddFromFile(this.filePath);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Only the file name appears, so a path ending in Foo.cs gives Include existing file
        /// Foo.cs followed by the project name.
        /// </summary>
        public string Caption => $"Include existing file {Path.GetFileName(this.filePath)} into project {this.project.Name}.";
        public bool IsLongRunning => false;
    }
}
