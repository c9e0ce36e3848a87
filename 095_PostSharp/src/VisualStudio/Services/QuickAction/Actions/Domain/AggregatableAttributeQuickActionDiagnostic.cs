/*
 * Lets a derived rule report the attribute names its own actions apply, so that
 * AggregatableActionDiagnostic can include them in its filter.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [AggregatableAttribute]
    abstract class AggregatableAttributeQuickActionDiagnostic : CustomAttributeQuickActionRule
    {
        internal void PopulateAggregatabe(IList<string> attributes)
        {
            // Only actions that are CustomAttributeQuickAction contribute a name, and other action
            // types are skipped silently. The caller's list is appended to and never cleared.
            foreach (IQuickAction quickAction in this.Actions)
            {
                CustomAttributeQuickAction customAttributeQuickAction = quickAction as CustomAttributeQuickAction;

                if (customAttributeQuickAction != null)
                {
                    attributes.Add(customAttributeQuickAction.AttributeShortName);
                }
            }
        }
    }

}
