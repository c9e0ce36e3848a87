/*
 * Filter derived from CachableQuickActionFilter whose only own member reports the static-member
 * kind.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
  [Immutable]
  public class StaticMemberFilter : CachableQuickActionFilter
  {
    public override QuickActionFilterKind Kind
    {
      get
      {
        return QuickActionFilterKind.IsStaticMember;
      }
    }
  }
}
