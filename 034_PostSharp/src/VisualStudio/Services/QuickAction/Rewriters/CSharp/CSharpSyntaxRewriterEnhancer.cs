/*
 * Rewrites one C# document for a code enhancement. The solution overload finds the document in the
 * given solution, the private overload reads its syntax root, and the public root overload does
 * the rewrite. That rewrite locates the target node, runs a rewriter supplied by the subclass over
 * the whole compilation unit, then appends using directives for required namespaces that are not
 * already present.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.CSharp;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Rewriters.CSharp
{
    [Immutable]
    internal abstract partial class CSharpSyntaxRewriterEnhancer<T> : RoslynCodeEnhancer<T>
            where T : ICodeEnhancementSpec
    {
        /// <summary>
        /// The rewriter is built for the located node but is applied to the entire compilation
        /// unit.
        /// </summary>
        protected abstract ValueTask<CSharpSyntaxRewriter>
            GetRewriterAsync(SyntaxNode syntaxNode, CancellationToken cancellationToken);
        protected abstract IReadOnlyList<string> RequiredNamespaces { get; }

        public async ValueTask<CompilationUnitSyntax?> RewriteAsync(CompilationUnitSyntax oldRoot, CancellationToken cancellationToken = default)
        {

            var codeElement = (RoslynCodeElement)Specification.CodeElement;

            var syntaxNodeFinder = new CSharpSyntaxNodeFinder();
            // The node is found by the element's identifier within this root, so the identifier
            // must still resolve in the root passed in.
            var node = syntaxNodeFinder.Visit(oldRoot, codeElement.SyntaxNodeIdentifier);
            var newRoot = (CompilationUnitSyntax?)(await GetRewriterAsync(node, cancellationToken)).VisitCompilationUnit(oldRoot);

            // Usings are gathered from the old root with DescendantNodes, so ones nested in
            // namespace declarations count too; matching is by exact name text.
            var usingDirectives = oldRoot.DescendantNodes().OfType<UsingDirectiveSyntax>().ToList();

            foreach (var ns in RequiredNamespaces)
            {
                if (!usingDirectives.Any(u => u.Name.ToString() == ns))
                {
                    // The leading space separates the keyword from the name, and AddUsings appends
                    // the directive after the existing top-level usings.
                    var newUsingDirectiveNode = SyntaxFactory.UsingDirective(SyntaxFactory.IdentifierName(ns).WithLeadingTrivia(SyntaxFactory.Space))
                        .WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed);
                    newRoot = newRoot!.AddUsings(newUsingDirectiveNode);
                }
            }

            return newRoot;

        }

        private async ValueTask<CompilationUnitSyntax?> RewriteAsync(Document currentDocument, CancellationToken cancellationToken = default)
        {

            var root = (CompilationUnitSyntax?)await currentDocument.GetSyntaxRootAsync(cancellationToken);
           
            return await RewriteAsync(root!);

        }

        public override async ValueTask<Solution> RewriteAsync(Solution currentSolution, CancellationToken cancellationToken = default)
        {

            var codeElement = (RoslynCodeElement)Specification.CodeElement;
            // The document is looked up by id in the solution passed in, so edits apply to that
            // solution's current version.
            var currentDocument = currentSolution.GetDocument(codeElement.Document.Id);

            var newRoot = await RewriteAsync(currentDocument!, cancellationToken);

            return currentSolution.WithDocumentSyntaxRoot(currentDocument!.Id, newRoot!);
        }
    }

}
