/*
 * Opens a file in the Visual Studio editor by running the File.OpenFile command through the
 * project's DTE object, as a short progress task that stays hidden.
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
    class OpenFileTask : IProgressTask, IHideable
    {
        private readonly Project project;
        private readonly string filePath;

        public OpenFileTask( Project project, string filePath )
        {
            this.project = project;
            this.filePath = filePath;
        }

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // Cancellation is checked only before the command runs; once issued, opening the file
            // is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            ((_DTE)this.project.DTE).ExecuteCommand("File.OpenFile", "\"" + this.filePath + "\"");
            await Task.CompletedTask;
        }

        public string Caption => null;
        public bool IsLongRunning => false;

        public bool IsHidden => true;
    }
}
