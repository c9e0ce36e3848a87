using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction;

/// <summary>
/// Evaluates whether specific <see cref="IQuickAction" />s are valid or not
/// in the current code context (the 'light bulb' context in VS jargon).
/// </summary>
[HasInherited]
public interface IQuickActionRule
{
    MulticastTargets AcceptableTargets { get; }

    MulticastAttributes AcceptableAttributes { get; }

    PackageCompatibilitySet AcceptableProjects { get; }

    IList<IQuickActionFilter> Filters { get; }

    IList<IQuickAction> Actions { get; }
}
