/*
 * Quick-action filter of kind LocationType whose Types property exposes the strings set inherited
 * from StringFilterBase under a name specific to types.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public partial class LocationTypeFilter : StringFilterBase
    {
        public ISet<string> Types { get { return this.strings; } }
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.LocationType; }
        }
    }
}
