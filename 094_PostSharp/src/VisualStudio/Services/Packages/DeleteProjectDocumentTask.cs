/*
 * Wraps deletion of a project's configuration document as a progress task, where Execute runs the
 * removal on a thread-pool task that looks up the document for the stored project and removes it.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;


namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    internal sealed class DeleteProjectDocumentTask : IProgressTask
    {
        /// <summary>
        /// Marked as a reference rather than a child of this immutable object.
        /// </summary>
        [Reference]
        private readonly Project project;
        private readonly string projectDocumentFileName;

        public DeleteProjectDocumentTask( [NotNull] Project project, [NotEmpty] string projectDocumentFileName )
        {
            this.project = project;
            this.projectDocumentFileName = projectDocumentFileName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Caption
        {
            get { return string.Format("Delete {0} configuration file.", this.projectDocumentFileName); }
        }

        public bool IsLongRunning
        {
            get { return false; }
        }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // The token only stops the task if it is cancelled before it starts, the running
            // removal is not interrupted, and the observer never receives progress.
            return Task.Run( () => this.RemoveProjectDocument(), cancellationToken );
        }


        private void RemoveProjectDocument()
        {
            ProjectDocument.GetInstance( this.project, false ).Remove();
        }
    }
}
