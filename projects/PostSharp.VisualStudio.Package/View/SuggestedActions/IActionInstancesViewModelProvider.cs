using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.SuggestedActions
{
    /// <summary>
    /// Gives the quick-action instances for a refactoring request at a location of a document. 034's provider base
    /// implements it; 038 holds an older, synchronous form under the SinceVS140 namespace, and 022's declaration list
    /// (<c>ServiceInterfacesAndEnums.cs</c>, not built) this one.
    /// </summary>
    internal interface IActionInstancesViewModelProvider
    {
        ValueTask<IEnumerable<IQuickActionInstance>> GetQuickActionInstancesAsync( CodeRefactoringContext refactoringContext, SemanticModel semanticModel,
                                                                                   SyntaxNode syntaxRoot, Location refactoringLocation,
                                                                                   CancellationToken cancellationToken );
    }
}
