/*
 * Declares an empty abstract base for architecture-constraint quick-action rules and one rule,
 * exported through MEF, that contributes a single freezable custom-attribute action.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;

using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    public abstract class ArchitectureConstraintRule : CustomAttributeQuickActionRule
    {
    }

    /// <summary>
    /// The export lets MEF composition discover this rule as an IQuickActionRule implementation.
    /// </summary>
    [Export( typeof( IQuickActionRule ) )]
    sealed class ComponentInternalConstraintTypeActionDiagnostic : ArchitectureConstraintRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Adds exactly one action per call, passing this rule instance to its constructor.
            quickActions.Add( new ComponentInternalConstraintTypeAction( this ) );
        }

        [Freezable]
        private class ComponentInternalConstraintTypeAction : CustomAttributeQuickAction
        {
        }
    }
}
