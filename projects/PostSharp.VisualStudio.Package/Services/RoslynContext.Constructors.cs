using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    // The constructors that the context factory and the context itself call, which no copy of the class holds: a
    // declaration context wraps the declaration's symbol in a code element, takes its multicast target as the
    // declaration kind and the language adapter of its syntax; the project and solution contexts have no symbol.
    internal partial class RoslynContext
    {
        public RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, QuickActionEvaluationCache cache )
            : this( symbol, syntaxNode, semanticModel, null, null, cache )
        {
        }

        public RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, QuickActionEvaluationCache cache )
            : this( symbol, syntaxNode, semanticModel, document, null, cache )
        {
        }

        public RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, PsProjectInfo project,
                              QuickActionEvaluationCache cache )
            : base( symbol.ToMulticastTarget(), new RoslynCodeElement( symbol, syntaxNode, document ), project, cache )
        {
            this.Symbol = symbol;
            this.SyntaxNode = syntaxNode;
            this.SemanticModel = semanticModel;
            this.Document = document;
            this.LanguageAdapter = RoslynLanguageService.GetLanguageAdapter( syntaxNode );
        }

        public RoslynContext( PsProjectInfo project )
            : base( project )
        {
        }

        public RoslynContext( PsSolutionInfo solution )
            : base( solution )
        {
        }
    }
}
