using System.Collections.Generic;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// A filter that accepts the target when the current node has the expected name.
    /// </summary>
    [Immutable]
    public class LocationNameFilter : StringFilterBase
    {
        public ISet<string> Names{ get { return this.strings; } }

        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.LocationName; }
        }
    }
}
