/*
 * Exports through MEF a quick-action rule that adds one ThreadSafetyPolicyAction, and defines
 * ApplyThreadingModelAction, a selector over its rule's other actions.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Collections.Generic;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickActionRule))]
    partial class ThreadSafetyPolicyRule : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new ThreadSafetyPolicyAction(this));
        }

        [Freezable]
        internal partial class ThreadSafetyPolicyAction : CustomAttributeQuickAction
        {
        }
    }


    [Freezable]
    class ApplyThreadingModelAction : SelectActionAction
    {
        protected override IEnumerable<IQuickActionInstance> GetActions(QuickActionContext context)
        {
            // Drops every SelectActionAction, this one included, so the selector never lists
            // itself or another selector; each remaining action is instantiated for the given
            // context.
            return Rule.Actions.Where(action => (action as SelectActionAction) == null).Select(action => action.CreateInstance(context));
        }
    }
}
