/*
 * Supplies quick-action view models for a refactoring request, from the Roslyn refactoring
 * context, semantic model, syntax root and the location being refactored.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    interface IActionInstancesViewModelProvider
    {
        IEnumerable<QuickActionInstanceViewModel> GetQuickActionInstanceViewModels(CodeRefactoringContext refactoringContext,
            SemanticModel semanticModel, SyntaxNode syntaxRoot, Location refactoringLocation);
    }
}
