using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.QuickAction.Rewriters.VisualBasic
{
    // The rest of the Visual Basic child-field enhancer, which no part holds: the constructor its factory method
    // calls, and the rewrite of a solution that every code enhancer gives (done as the C# enhancers do it: the
    // element's document, taken from the given solution, gets the rewritten root).
    internal partial class VisualBasicChildFieldTypeEnhancer
    {
        private VisualBasicChildFieldTypeEnhancer( ChangeChildFieldTypeEnhancementSpec spec, VisualBasicChildFieldRewriter rewriter )
            : base( spec, default )
        {
            this.rewriter = rewriter;
        }

        public override async ValueTask<Solution> RewriteAsync( Solution solution, CancellationToken cancellationToken )
        {
            var document = solution.GetDocument( this.CodeElement.Document.Id );
            var root = (CompilationUnitSyntax) await document.GetSyntaxRootAsync( cancellationToken );

            return solution.WithDocumentSyntaxRoot( document.Id, this.Rewrite( root ) );
        }
    }
}
