/*
 * Quick action giving LockAction a title, description and the full attribute type name for an
 * upgradable reader lock.
 */
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    /// <summary>
    /// MEF discovers this class through the export as an IQuickAction implementation.
    /// </summary>
    [Export( typeof( IQuickAction ) )]
    class UpgradableReaderLockAction : LockAction
    {
        public UpgradableReaderLockAction() : base("Acquire an upgradable reader lock", "PostSharp.Patterns.Threading.UpgradeableReaderAttribute")
        {
            this.Description = "Execute the method within the scope of an upgradable reader lock. This aspect requires a reader-writer synchronized object.";
        }
    }
}
