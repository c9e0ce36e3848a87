/*
 * Wraps removal of a project's configuration document as a progress task: Execute runs the removal
 * on the thread pool, where the project's document is looked up and removed.
 */
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Aggregatable]
    [Immutable]
    internal sealed class DeleteProjectDocumentTask : IProgressTask
    {
        /// <summary>
        /// Marked as a reference rather than a child of this aggregatable object.
        /// </summary>
        [Reference]
        private readonly Project project;
        private readonly string projectDocumentFileName;

        public DeleteProjectDocumentTask( [NotNull] Project project, [Required] string projectDocumentFileName )
        {
            this.project = project;
            this.projectDocumentFileName = projectDocumentFileName;
        }

        /// <summary>
        /// For a file name of "app.config" this yields "Delete app.config configuration file.".
        /// </summary>
        public string Caption => string.Format( "Delete {0} configuration file.", this.projectDocumentFileName );

        public bool IsLongRunning => false;

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // The token only stops the removal if cancellation is requested before it starts; the
            // observer receives no progress.
            return Task.Run( this.RemoveProjectDocument, cancellationToken );
        }

        private void RemoveProjectDocument()
        {
            var document = ProjectDocument.GetInstance( this.project, false );
            document.Remove();
        }
    }
}
