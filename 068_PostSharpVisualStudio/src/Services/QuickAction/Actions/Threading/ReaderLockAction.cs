/*
 * Registers the reader-lock action, passing its title and
 * PostSharp.Patterns.Threading.ReaderAttribute to LockAction and setting only the description.
 */
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    class ReaderLockAction : LockAction
    {
        public ReaderLockAction()
            : base("Acquire a reader lock", "PostSharp.Patterns.Threading.ReaderAttribute")
        {
            Description = "Execute the method within the scope of a reader lock. This aspect requires a reader-writer synchronized object.";

        }
    }
}
