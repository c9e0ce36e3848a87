/*
 * Exports, via MEF, an architecture-constraint quick-action rule whose action list receives one
 * custom-attribute action.
 */
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickActionRule) )]
    internal sealed partial class ProtectedConstraintActionDiagnostic : ArchitectureConstraintActionRule
    {
        /// <summary>
        /// Passing this gives the new action a reference back to the rule that produced it.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions ) => quickActions.Add( new ProtectedConstraintAction(this) );

        [Freezable]
        private partial class ProtectedConstraintAction : CustomAttributeQuickAction
        {
        }
    }
}
