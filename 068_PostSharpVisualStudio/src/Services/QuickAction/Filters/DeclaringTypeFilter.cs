/*
 * Holds a quick-action filter of the declaring-type kind that keeps a set of nested filters and a
 * flag saying whether a declaring type is required. The constructor copies the given array into
 * the set, and Filters hands that set out as a plain enumerable.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
  [Immutable]
  public class DeclaringTypeFilter : IQuickActionFilter
  {
    /// <summary>
    /// Marked as a child, so the set is owned by this filter as part of its object model.
    /// </summary>
    [Child]
    private AdvisableHashSet<IQuickActionFilter> declaringTypeFilters;

    public QuickActionFilterKind Kind
    {
      get
      {
        return QuickActionFilterKind.DeclaringType;
      }
    }

    public IEnumerable<IQuickActionFilter> Filters
    {
      get
      {
        return this.declaringTypeFilters;
      }
    }

    public bool RequiresDeclaringType { get; set; }

    protected DeclaringTypeFilter(bool requiresDeclaringType, IQuickActionFilter[] declaringTypeFilters)
    {
      this.declaringTypeFilters = new AdvisableHashSet<IQuickActionFilter>(declaringTypeFilters);
      this.RequiresDeclaringType = requiresDeclaringType;
    }
  }
}
