/*
 * Immutable quick action filter; its Kind, a QuickActionFilterKind, tells which test it stands
 * for.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction;

[Immutable]
[HasInherited]
public interface IQuickActionFilter
{
    /// <summary>
    /// Kind of the filter.
    /// </summary>
    QuickActionFilterKind Kind { get; }
}
