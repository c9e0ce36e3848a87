/*
 * Base for quick-action tasks that get a code model from a subclass through GetFileCodeModel and
 * bring its editor to the front. The model is then published through a TaskCompletionSource.
 * ExecuteAsync does all this synchronously via ExecuteCoreAsync, and the FileCodeModel property
 * reads the stored result.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal abstract class OpenFileTask : IProgressTask
    {
        [Reference]
        private readonly TaskCompletionSource<FileCodeModel> taskResult;

        protected OpenFileTask()
        {
            this.taskResult = new TaskCompletionSource<FileCodeModel>();
        }

        protected abstract FileCodeModel GetFileCodeModel();

        public abstract string Caption { get; }

        public FileCodeModel FileCodeModel
        {
            // Task.Result blocks the calling thread until ExecuteCoreAsync has called SetResult.
            get { return this.taskResult.Task.Result; }
        }

        public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            await ExecuteCoreAsync(observer, cancellationToken);
        }

        public abstract bool IsLongRunning { get; }

        private Task ExecuteCoreAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            FileCodeModel fileCodeModel = GetFileCodeModel();

            // A NewFileCodeModel skips activation and is only recorded as the result.
            if (!(fileCodeModel is NewFileCodeModel))
            {
                // An existing document window is reused; otherwise the item is first opened in
                // code view.
                if (fileCodeModel.Parent.Document != null)
                {
                    fileCodeModel.Parent.Document.Activate();
                }
                else
                {
                    fileCodeModel.Parent.Open(Constants.vsViewKindCode).Activate();
                }
            }

            // A TaskCompletionSource accepts one result, so a second execution of the same task
            // throws InvalidOperationException here.
            this.taskResult.SetResult(fileCodeModel);

            return this.taskResult.Task;
        }
    }
}
