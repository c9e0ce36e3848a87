/*
 * Registers, through a MEF export, a quick-action rule that supplies one nested Freezable
 * custom-attribute action for the internal constraint.
 */
#region Using Directives

using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;

#endregion

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof( IQuickActionRule ) )]
    internal sealed partial class InternalConstraintActionDiagnostic : ArchitectureConstraintRule
    {
        [Freezable]
        private partial class InternalConstraintAction : CustomAttributeQuickAction
        {
        }

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // The action is constructed with this rule as its argument, so the action holds a link
            // back to the rule that offered it.
            quickActions.Add( new InternalConstraintAction( this ) );
        }
    }
}
