/*
 * Turns a Roslyn refactoring request into quick-action view models. The factory wraps the document
 * and location into a context, and the quick-action provider lists view models for that context.
 * Both collaborators are set once in the constructor and only read afterwards.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.QuickActions;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    [Immutable]
    abstract class ActionInstacesViewModelProviderBase : IActionInstancesViewModelProvider
    {
        [Reference]
        private readonly RoslynContextFactory contextFactory;
        [Reference]
        private readonly QuickActionProvider quickActionProvider;

        protected ActionInstacesViewModelProviderBase( QuickActionProvider quickActionProvider, RoslynContextFactory contextFactory )
        {
            this.quickActionProvider = quickActionProvider;
            this.contextFactory = contextFactory;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the factory yields no context, so callers must
        /// check for null.
        /// </summary>
        public virtual IEnumerable<QuickActionInstanceViewModel> GetQuickActionInstanceViewModels(CodeRefactoringContext refactoringContext, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location refactoringLocation)
        {
            IEnumerable<QuickActionInstanceViewModel> actionInstancesViewModel = null;
            // No evaluation cache or document info is supplied, so the factory receives null for
            // both.
            var context = this.contextFactory.Create(refactoringContext.Document, semanticModel, syntaxRoot, refactoringLocation, (QuickActionEvaluationCache)null, (DocumentInfo)null);
            if (context != null)
            {
                // The refactoring's cancellation token is passed on so the provider can stop when
                // the request is cancelled.
                actionInstancesViewModel = this.quickActionProvider.GetActionInstancesViewModel(context, refactoringContext.CancellationToken);
            }
            return actionInstancesViewModel;
        }
    }
}
