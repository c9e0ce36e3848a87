/*
 * Registers the observer-lock action; its title and PostSharp.Patterns.Threading.YielderAttribute
 * go to LockAction, and only the description is set here.
 */
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    class ObserverLockAction : LockAction
    {
        public ObserverLockAction()
            : base("Acquire an observer lock", "PostSharp.Patterns.Threading.YielderAttribute")
        {
            Description = "Executes the method within the scope of an observer lock. This aspect is typically used for event-raising methods. and requires a reader-writer synchronized object.";

        }
    }
}
