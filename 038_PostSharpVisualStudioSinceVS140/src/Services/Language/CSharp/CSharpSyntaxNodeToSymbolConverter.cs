/*
 * Extension helpers that turn syntax into Roslyn symbols. ToSymbol can first move from any node to
 * its declaring node, then asks the semantic model for the declared symbol. FindNamespace searches
 * a namespace tree for a namespace by simple name.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    internal static class CSharpSyntaxNodeToSymbolConverter
    {
        private static readonly CSharpDeclaringNodeVisitor declaringNodeVisitor = new CSharpDeclaringNodeVisitor();

        public static ISymbol ToSymbol(
            this SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            bool findSymbolInAncestors,
            CancellationToken cancellationToken = default( CancellationToken ) )
        {
            SyntaxNode node;
            if (findSymbolInAncestors)
            {
                // The visitor returns null when it finds no declaring node, and the method then
                // returns null.
                node = declaringNodeVisitor.Visit( syntaxNode );
                if (node == null)
                {
                    return null;
                }

                var kind = syntaxNode.Kind();

                // The semantic model gives no declared symbol for a whole field or event-field
                // declaration, only for its variables. This check uses the original node's kind
                // and always takes its first variable, so in int a, b; only a resolves.
                if (kind.Equals( SyntaxKind.FieldDeclaration ) || kind.Equals( SyntaxKind.EventFieldDeclaration ))
                {
                    node = ((BaseFieldDeclarationSyntax)syntaxNode).Declaration.Variables[0];
                }
            }
            else
            {
                node = syntaxNode;
            }

            return semanticModel.GetDeclaredSymbol( node, cancellationToken );
        }

        public static INamespaceSymbol FindNamespace( this INamespaceSymbol parentNamespace, string name )
        {
            // Compares the simple name only, and checks the starting namespace itself before any
            // children.
            if(parentNamespace.Name == name)
            {
                return parentNamespace;
            }

            // Depth-first search in member order: the first match in any branch is returned, and
            // null is returned if none is found.
            foreach (var namespaceSymbol in parentNamespace.GetNamespaceMembers())
            {
                var childNamespace = FindNamespace( namespaceSymbol, name );
                if (childNamespace != null)
                {
                    return childNamespace;
                }
            }

            return null;
        }
    }
}
