/*
 * Quick-action filter of kind LocationBaseType whose inherited string set holds its type names.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class LocationBaseTypeFilter : StringFilterBase
    {
        /// <summary>
        /// Returns the base's strings set itself rather than a copy.
        /// </summary>
        public ISet<string> Types => this.strings;

        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationBaseType;
    }
}
