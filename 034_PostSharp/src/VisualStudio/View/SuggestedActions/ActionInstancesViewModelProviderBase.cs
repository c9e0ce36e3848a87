/*
 * Produces quick action instances for a refactoring request: it resolves a RoslynContextFactory
 * asynchronously, builds a context from the document, semantic model, syntax root and location,
 * and passes that context to the QuickActionProvider. A context that cannot be built yields null.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.SuggestedActions;

[Immutable]
internal abstract class ActionInstancesViewModelProviderBase : IActionInstancesViewModelProvider
{
    private AsyncRef<RoslynContextFactory> contextFactory;

    [Reference]
    private QuickActionProvider quickActionProvider;

    public virtual async ValueTask<IEnumerable<IQuickActionInstance>?> GetQuickActionInstancesAsync(
        CodeRefactoringContext refactoringContext,
        SemanticModel? semanticModel,
        SyntaxNode? syntaxRoot,
        Location? refactoringLocation,
        CancellationToken cancellationToken )
    {
        // The factory is awaited with the caller's token before Create runs; semanticModel,
        // syntaxRoot and refactoringLocation may be null.
        var roslynContext = ( await this.contextFactory.GetValueAsync( cancellationToken ) ).Create(
            refactoringContext.Document,
            semanticModel,
            syntaxRoot,
            refactoringLocation );

        // A null context returns null, not an empty sequence, so callers must handle null.
        if ( roslynContext != null )
        {
            return await this.quickActionProvider.GetActionInstancesViewModelAsync( roslynContext, cancellationToken );
        }

        return null;
    }
}
