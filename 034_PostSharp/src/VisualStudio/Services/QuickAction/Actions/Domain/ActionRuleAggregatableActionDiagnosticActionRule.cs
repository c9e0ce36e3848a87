/*
 * Defines an immutable quick action rule that holds attribute names and provider rules, with a
 * nested action that creates a client action instance for the current context.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings.Utilities.ValueTaskConversion;

    [Immutable]
    internal sealed partial class ActionRuleAggregatableActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Marked as a child, so this immutable rule owns the list as part of its object graph.
        /// </summary>
        [Child]
        public IList<string> AggregatableAttributes { get; private set; }

        /// <summary>
        /// Marked as a reference, so the provider rules are pointed to but not owned.
        /// </summary>
        [Reference]
        private IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> aggregatableAttributeProviders { get; set; }

        [Immutable]
        private sealed partial class AggregatableAction : CustomAttributeQuickAction
        {
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                // Builds the instance at once and wraps it as a ValueTask, so nothing here awaits.
                return new AggregatableClientActionInstance(this, context).ToValueTask<IQuickActionInstance>();
            }
        }
    }
}
