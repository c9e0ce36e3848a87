/*
 * Registers a quick-action rule that contributes one action for adding a component-internal
 * constraint attribute. The nested action defines only a constructor, so its behaviour comes from
 * CustomAttributeQuickAction.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;

    [Export(typeof(IQuickActionRule))]
    [Freezable]
    internal sealed class ComponentInternalConstraintActionDiagnostic: ArchitectureConstraintRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Exactly one action is added, and it is constructed with this rule as its owner.
            quickActions.Add(new ComponentInternalConstraintAction(this));
        }

        [Freezable]
        private class ComponentInternalConstraintAction : CustomAttributeQuickAction
        {
            public ComponentInternalConstraintAction(ComponentInternalConstraintActionDiagnostic rule) : base(rule)
            {
            }
        }
    }
}
