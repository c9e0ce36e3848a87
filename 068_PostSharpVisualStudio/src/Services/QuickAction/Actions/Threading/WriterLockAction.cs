/*
 * Registers the writer-lock action, handing its title and
 * PostSharp.Patterns.Threading.WriterAttribute to LockAction and setting only the description.
 */
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    class WriterLockAction : LockAction
    {
        public WriterLockAction()
            : base("Acquire a writer lock", "PostSharp.Patterns.Threading.WriterAttribute")
        {
            Description = "Execute the method within the scope of a writer lock. This aspect requires a reader-writer synchronized object.";

        }
    }
}
