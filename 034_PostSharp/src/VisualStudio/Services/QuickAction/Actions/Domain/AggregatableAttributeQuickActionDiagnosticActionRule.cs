/*
 * Collects the full names of the custom attributes that this rule's quick actions stand for,
 * appending them to a list the caller supplies.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    [HasOnInstanceConstructed]
    abstract partial class AggregatableAttributeQuickActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Appends to the list rather than replacing it, so names from several rules can build up
        /// in one list and duplicates are kept.
        /// </summary>
        internal void PopulateAggregatabe(IList<string> attributes)
        {
            foreach (var action in this.Actions)
            {
                // Actions that are not custom-attribute quick actions add nothing and are skipped
                // without error.
                var attribute = action as CustomAttributeQuickAction;
                if (attribute != null)
                { 
                    attributes.Add(attribute.AttributeFullName);
                }
            }
        }
    }
}
