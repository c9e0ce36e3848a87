using System.Collections.Generic;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// A filter that accepts the target when some base has a type listed in the list.
    /// </summary>
    /// <remarks>
    /// If the target has type A that inherits or implement a type B and if B is listed as a target filter then 
    /// oslute action on element of type A can apply.
    /// </remarks>    
    [Immutable]
    public class LocationBaseTypeFilter : StringFilterBase
    {
        public ISet<string> Types { get { return this.strings; } }

        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.LocationBaseType; }
        }
    }
}
