/*
 * Runs a one-shot progress task. It gets a code model from the subclass and brings its file to the
 * front in a code editor, unless the model is a Utils.NewFileCodeModel. It then completes the task
 * source with that model. The whole of Execute runs synchronously on the calling thread.
 */
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal abstract class OpenFileTask : IProgressTask
    {
        [Reference] private readonly TaskCompletionSource<FileCodeModel> taskResult;

        /// <summary>
        /// This property reads Task.Result, so it blocks until Execute has set the result; read it
        /// only after Execute has run.
        /// </summary>
        public FileCodeModel FileCodeModel => this.taskResult.Task.Result;

        protected abstract FileCodeModel GetFileCodeModel();

        public abstract string Caption { get; }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            var fileCodeModel = this.GetFileCodeModel();

            if ( !(fileCodeModel is Utils.NewFileCodeModel) )
            {
                // If the file already has an open document window, that window is reused;
                // otherwise the item is opened in code view and then activated.
                if ( fileCodeModel.Parent.Document != null )
                {
                    fileCodeModel.Parent.Document.Activate();
                }
                else
                {
                    fileCodeModel.Parent.Open( EnvDTE.Constants.vsViewKindCode ).Activate();
                }
            }

            // SetResult throws if it is called a second time, so each instance can be executed
            // only once.
            this.taskResult.SetResult( fileCodeModel );

            return this.taskResult.Task;
        }

        public abstract bool IsLongRunning { get; }

        protected OpenFileTask()
        {
            this.taskResult = new TaskCompletionSource<FileCodeModel>();
        }
    }
}
