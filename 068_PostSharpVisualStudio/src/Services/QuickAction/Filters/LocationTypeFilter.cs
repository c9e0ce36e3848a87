/*
 * Immutable quick-action filter that matches on location types, kept in the string set inherited
 * from StringFilterBase.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters;

[Immutable]
public class LocationTypeFilter : StringFilterBase
{
    /// <summary>
    /// Exposes the inherited strings set directly, under a location-type name.
    /// </summary>
    public ISet<string> Types => this.strings;

    public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationType;

}
