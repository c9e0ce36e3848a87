/*
 * Hands a code model that is already in hand to the base task, which activates its document
 * without changing the project.
 */
#pragma warning disable
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    class OpenExistingFileTask : OpenFileTask
    {
        [Reference]
        private readonly FileCodeModel fileCodeModel;

        protected override FileCodeModel GetFileCodeModel()
        {
            return this.fileCodeModel;
        }

        /// <summary>
        /// No caption is supplied.
        /// </summary>
        public override string Caption => null;

        public override bool IsLongRunning => false;
    }
}
