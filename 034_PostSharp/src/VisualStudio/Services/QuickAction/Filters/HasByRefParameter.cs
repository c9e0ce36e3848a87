/*
 * A cachable quick action filter identified by its HasByRefParameter kind.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
  [Immutable]
  public class HasByRefParameter : CachableQuickActionFilter
  {
    public override QuickActionFilterKind Kind => QuickActionFilterKind.HasByRefParameter;
  }

}
