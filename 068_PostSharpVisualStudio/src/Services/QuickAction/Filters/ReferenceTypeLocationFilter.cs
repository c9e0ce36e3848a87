/*
 * Filter derived from CachableQuickActionFilter whose only own member reports the kind for
 * locations of reference type.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
  [Immutable]
  public class ReferenceTypeLocationFilter : CachableQuickActionFilter
  {
    public override QuickActionFilterKind Kind
    {
      get
      {
        return QuickActionFilterKind.LocationTypeIsReferenceType;
      }
    }
  }
}
