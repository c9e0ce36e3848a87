/*
 * Wraps one inner quick-action filter under the Not kind; it holds no matching logic itself,
 * leaving evaluation to whatever reads Filter and Kind.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using PostSharp.Aspects;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters;

[Immutable]
public class NegateFilter : IQuickActionFilter
{
    /// <summary>
    /// Marked as a child so PostSharp's object model treats the inner filter as part of this
    /// immutable filter.
    /// </summary>
    [Child]
    private readonly IQuickActionFilter filter;

    public NegateFilter(IQuickActionFilter filter)
    {
        this.filter = filter;
    }

    public IQuickActionFilter Filter => this.filter;

    public QuickActionFilterKind Kind => QuickActionFilterKind.Not;
}
