/*
 * Extension methods that connect syntax to semantic symbols. ToSymbol optionally replaces the
 * given node with the result of the shared declaring-node visitor, narrows a field declaration to
 * its first name, then asks the semantic model for the declared symbol. FindNamespace searches a
 * namespace tree depth first by simple name.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using System.Linq;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    static class VisualBasicSyntaxNodeToSymbolConverter
    {
        /// <summary>
        /// One shared instance is used for every call to ToSymbol.
        /// </summary>
        static readonly VisualBasicDeclaringNodeVisitor declaringNodeVisitor = new VisualBasicDeclaringNodeVisitor();

        /// <summary>
        /// Gets a <see cref="ISymbol"/> from the specified <see cref="SyntaxNode"/> and <see cref="SemanticModel"/>
        /// </summary>
        public static ISymbol ToSymbol(this SyntaxNode syntaxNode, SemanticModel semanticModel, bool findSymbolInAncestors, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            SyntaxNode locationNode;

            if (findSymbolInAncestors)
            {
                locationNode = declaringNodeVisitor.Visit(syntaxNode);
                // Returns null when no declaring node is found for the input, rather than querying
                // the model with nothing.
                if (locationNode is null) return null;
            }
            else
            {
                locationNode = syntaxNode;
            }

            var nodeKind = locationNode.Kind();

            if (nodeKind == SyntaxKind.FieldDeclaration)
            {
                // For fields we return the symbol of only one of the field declarators. 
                locationNode = ((FieldDeclarationSyntax)locationNode).Declarators.First().Names.First();
            }

            return semanticModel.GetDeclaredSymbol(locationNode, cancellationToken);

        }

        public static INamespaceSymbol FindNamespace(this INamespaceSymbol parentNamespace, string name)
        {
            // Matches on the simple Name only, so searching "Text" can return any namespace called
            // Text, with the first found in pre-order winning.
            if (parentNamespace.Name == name) return parentNamespace;
            foreach (var child in parentNamespace.GetNamespaceMembers())
            {
                var result = FindNamespace(child, name);
                if (result is object) return result;
            }

            // Null means neither this namespace nor any descendant has the given name.
            return null;
        }
    }
}
