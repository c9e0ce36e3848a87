/*
 * Extension methods that resolve Visual Basic syntax to Roslyn symbols and search a namespace tree
 * by simple name. ToSymbol either uses the given node or first asks the declaring-node visitor for
 * one, then queries the semantic model.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    internal static class VisualBasicSyntaxNodeToSymbolConverter
    {
        private static readonly VisualBasicDeclaringNodeVisitor declaringNodeVisitor = new VisualBasicDeclaringNodeVisitor();

        public static ISymbol ToSymbol(this SyntaxNode syntaxNode, SemanticModel semanticModel, 
            bool findSymbolInAncestors, CancellationToken cancellationToken = default(CancellationToken))
        {
            SyntaxNode nodeToFindSymbol;
            if (findSymbolInAncestors)
            {
                // When the visitor finds no node, null is returned before the semantic model is
                // consulted.
                nodeToFindSymbol = declaringNodeVisitor.Visit(syntaxNode);
                if (nodeToFindSymbol == null)
                    return null;
            }
            else
            {
                nodeToFindSymbol = syntaxNode;
            }

            // GetDeclaredSymbol needs the declared name rather than the whole field statement, so
            // the first name of the first declarator is used.
            if (nodeToFindSymbol.Kind() == SyntaxKind.FieldDeclaration)
                nodeToFindSymbol = ((FieldDeclarationSyntax)nodeToFindSymbol).Declarators.First().Names.First();

            return semanticModel.GetDeclaredSymbol(nodeToFindSymbol, cancellationToken);
        }

        public static INamespaceSymbol FindNamespace(this INamespaceSymbol parentNamespace, string name)
        {
            // The match uses the simple name only, so "B" finds A.B; the search is depth-first and
            // returns the first match, or null if there is none.
            if (parentNamespace.Name == name)
                return parentNamespace;

            foreach (var nsmember in parentNamespace.GetNamespaceMembers())
            {
                var result = FindNamespace(nsmember, name);
                if (result != null) return result;
            }
            return null;
        }
    }
}
