/*
 * Base for providers that build quick-action view models for a Roslyn refactoring request. The
 * request's document, semantic model, syntax root and location are turned into a context by the
 * shared RoslynContextFactory. QuickActionProvider then turns that context into action instance
 * view models. The method is virtual, so subclasses can replace or extend this lookup.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.View.QuickActions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    [Immutable]
    internal abstract class ActionInstacesViewModelProviderBase : IActionInstancesViewModelProvider
    {
        /// <summary>
        /// Both dependencies are held as references and not owned parts of this immutable object.
        /// </summary>
        [Reference]
        private readonly RoslynContextFactory contextFactory;
        [Reference]
        private readonly QuickActionProvider quickActionProvider;

        protected ActionInstacesViewModelProviderBase( QuickActionProvider quickActionProvider, RoslynContextFactory contextFactory )
        {
            this.quickActionProvider = quickActionProvider;
            this.contextFactory = contextFactory;
        }

        public virtual IEnumerable<QuickActionInstanceViewModel> GetQuickActionInstanceViewModels( CodeRefactoringContext refactoringContext, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location refactoringLocation )
        {
            IEnumerable<QuickActionInstanceViewModel> result = null;
            // The last two factory arguments are passed as null. When the factory gives no
            // context, no actions are looked up.
            var context = this.contextFactory.Create( refactoringContext.Document, semanticModel, syntaxRoot, refactoringLocation, null, null );
            if ( context != null )
            {
                // The refactoring's cancellation token is passed on, so the action lookup can stop
                // when Roslyn cancels the request.
                result = quickActionProvider.GetActionInstancesViewModel( context, refactoringContext.CancellationToken );
            }
            // Returns null, not an empty sequence, when no context was created, so callers must
            // handle null.
            return result;
        }
    }
}
