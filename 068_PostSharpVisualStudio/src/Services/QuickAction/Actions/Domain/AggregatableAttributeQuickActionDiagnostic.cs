/*
 * Collects the short attribute names of this rule's custom-attribute quick actions into a list
 * that the caller supplies.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using System.Collections.Generic;

    internal abstract partial class AggregatableAttributeQuickActionDiagnostic : CustomAttributeQuickActionRule
    {
        internal void PopulateAggregatabe(IList<string> attributes)
        {
            foreach (var quickAction in this.Actions)
            {
                // Actions of any other type are skipped, and names are appended without removing
                // duplicates.
                if (quickAction is CustomAttributeQuickAction cust)
                {
                    attributes.Add(cust.AttributeShortName);
                }
            }
        }

    }
}
