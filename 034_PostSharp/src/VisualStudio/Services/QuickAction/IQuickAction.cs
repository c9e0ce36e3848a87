using PostSharp.Patterns.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction;

/// <summary>
/// Offers a suggestion to improve the quality code quality via <see cref="IQuickActionInstance"/>.
/// </summary>
public interface IQuickAction : IQuickActionProperties
{
    string Id { get; }

    QuickActionCategory Category { get; }

    QuickActionVisibility DefaultVisibility { get; }

    /// <summary>
    /// Creates an instance of the <see cref="IQuickActionInstance" /> based
    /// on a declaration (or null if the current selection if not a declaration).
    /// </summary>
    ValueTask<IQuickActionInstance?> CreateInstanceAsync(
        QuickActionContext context,
        CancellationToken cancellationToken);
    
    bool IsGroup { get; }
    
    Version RequiredVersion { get; }
    
    IQuickActionRule Rule { get; }
}
