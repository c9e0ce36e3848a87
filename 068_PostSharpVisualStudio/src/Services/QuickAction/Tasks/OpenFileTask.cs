/*
 * Gets a file code model from the subclass, brings its editor window forward, and publishes the
 * model through a completion source that FileCodeModel waits on.
 */
#pragma warning disable
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Model;
namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    abstract class OpenFileTask : IProgressTask
    {
        [Reference]
        private readonly TaskCompletionSource<FileCodeModel> taskResult;

        /// <summary>
        /// Reading this before Execute blocks on Task.Result; a second Execute would throw in
        /// SetResult, since the source completes only once.
        /// </summary>
        public FileCodeModel FileCodeModel => this.taskResult.Task.Result;

        protected abstract FileCodeModel GetFileCodeModel();

        public Task Execute( IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken )
        {
            var fileCodeModel = this.GetFileCodeModel();

            // Models of type NewFileCodeModel skip window activation but are still published.
            if ( !( fileCodeModel is NewFileCodeModel ) )
            {
                // Reuses an open document if there is one; otherwise opens a view first.
                if ( fileCodeModel.Parent.Document != null )
                {
                    fileCodeModel.Parent.Document.Activate();
                }
                else
                {
                    fileCodeModel.Parent.Open( "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}" ).Activate();
                }
            }

            this.taskResult.SetResult( fileCodeModel );
            return this.taskResult.Task;
        }

        public abstract string Caption { get; }

        public abstract bool IsLongRunning { get; }

        protected OpenFileTask()
        {
            this.taskResult = new TaskCompletionSource<FileCodeModel>();
        }
    }
}
