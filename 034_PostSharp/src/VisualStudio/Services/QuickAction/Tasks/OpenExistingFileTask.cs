/*
 * Wraps a code model the caller already holds, so the base class can open and activate it without
 * adding or creating any file.
 */
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal partial class OpenExistingFileTask : OpenFileTask
    {
        [Reference]
        private readonly FileCodeModel fileCodeModel;

        protected override FileCodeModel GetFileCodeModel()
        {
            return this.fileCodeModel;
        }

        public override string Caption
        {
            // Returns null instead of text, so any code that displays Caption must handle a
            // missing caption.
            get { return null; }
        }

        public override bool IsLongRunning
        {
            get { return false; }
        }
    }
}
