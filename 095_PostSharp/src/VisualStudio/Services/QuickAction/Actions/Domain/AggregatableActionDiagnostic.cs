/*
 * Lets a quick-action rule offer the Aggregatable pattern on code elements, with the filter built
 * from attribute names that the imported diagnostics supply. Initialize starts the name list with
 * the full name of AggregatableAttribute and then lets each imported
 * AggregatableAttributeQuickActionDiagnostic append its own short names. It adds a negated filter
 * over that list. PopulateActions registers a single action whose instances are
 * AggregatableClientActionInstance objects.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;

// ReSharper disable AssignNullToNotNullAttribute

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(AggregatableActionDiagnostic))]
    [Export(typeof(IQuickActionRule))]
    internal sealed class AggregatableActionDiagnostic : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Filled by MEF composition; Initialize iterates it, so it must be composed before
        /// Initialize runs.
        /// </summary>
        [ImportMany]
        [Reference]
        private IEnumerable<AggregatableAttributeQuickActionDiagnostic> aggregatableAttributeProviders;

        [Freezable]
        sealed class AggregatableAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                // Each instance gets this action and the current context, so the instance's state
                // belongs to one invocation.
                return new AggregatableClientActionInstance(this, context);
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
            
            this.AggregatableAttributes = new AdvisableCollection<string>();
            this.AggregatableAttributes.Add("PostSharp.Patterns.Model.AggregatableAttribute");

            // The list mixes one full type name with the short names supplied by providers, and
            // duplicates are not removed.
            foreach (AggregatableAttributeQuickActionDiagnostic provider in this.aggregatableAttributeProviders)
            {
                provider.PopulateAggregatabe(this.AggregatableAttributes);
            }

            // All collected names go into one OR filter, and the whole match is negated before it
            // is added to the rule.
            this.AddFilter(new OrFilter(new CustomAttributeFilter(this.AggregatableAttributes.ToArray())).Negate());
        }

        [Child]
        public IList<string> AggregatableAttributes { get; private set; }

        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new AggregatableAction(this));
        }
    }
}
