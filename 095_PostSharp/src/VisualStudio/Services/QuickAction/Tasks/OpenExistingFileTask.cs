/*
 * Passes a code model that is already loaded to the base task, so its file is brought to the front
 * in an editor without changing the project.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class OpenExistingFileTask : OpenFileTask
    {
        [Reference] private readonly FileCodeModel fileCodeModel;

        protected override FileCodeModel GetFileCodeModel()
        {
            return this.fileCodeModel;
        }

        public override string Caption => null;
        public override bool IsLongRunning => false;
    }
}
