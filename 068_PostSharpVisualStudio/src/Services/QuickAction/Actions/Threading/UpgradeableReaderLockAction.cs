/*
 * Method-level action that adds the upgradeable reader lock attribute. It gets all of its
 * eligibility filters from LockAction.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal class UpgradeableReaderLockAction : LockAction
    {
        /// <summary>
        /// This attribute name also appears in LockAction's list, so once it is applied the action
        /// hides itself on that method.
        /// </summary>
        public UpgradeableReaderLockAction()
            : base( "Acquire an upgradeable reader lock",
                    "PostSharp.Patterns.Threading.UpgradeableReaderAttribute" )
        {
            Description = "Execute the method within the scope of an upgradable reader lock. This aspect requires a reader-writer synchronized object.";
        }
    }
}
