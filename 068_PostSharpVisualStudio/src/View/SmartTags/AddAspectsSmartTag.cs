/*
 * A smart tag of the Factoid kind that shows the given action sets and adds no behaviour of its
 * own.
 */
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Language.Intellisense;


namespace PostSharp.VisualStudio.View.SmartTags
{
    internal sealed class AddAspectsSmartTag : SmartTag
    {
        public AddAspectsSmartTag( ReadOnlyCollection<SmartTagActionSet> actionSets )
            : base( SmartTagType.Factoid, actionSets )
        {
        }
    }
}
