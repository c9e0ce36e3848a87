/*
 * Maps a syntax node to the Roslyn symbol it declares. With ancestor search on, a visitor first
 * picks the declaring node, and field and event-field declarations are narrowed to their first
 * variable. Namespace declarations are resolved by walking namespace names from the compilation's
 * global namespace instead of asking the semantic model.
 */
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.VisualStudio.Package.Services.Language;

namespace PostSharp.VisualStudio.Package.Services
{
    internal static class RoslynExtensions
    {
        /// <summary>
        /// Returns whatever the visitor left in DeclaringNode after one Visit call; this may be
        /// null, and the caller then returns null.
        /// </summary>
        private static SyntaxNode FindDeclarationNode( SyntaxNode syntaxNode )
        {

            var visitor = new CSharpDeclarationSyntaxNodeVisitor();

            visitor.Visit( syntaxNode );

            return visitor.DeclaringNode;
        }

        /// <summary>
        /// Same as the three-argument overload with ancestor search turned on.
        /// </summary>
        public static ISymbol ToSymbol( this SyntaxNode syntaxNode, SemanticModel semanticModel, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            return syntaxNode.ToSymbol( semanticModel, true, cancellationToken );
        }

        /// <summary>
        /// Associates syntax nodes with compilation symbols
        /// </summary>
        /// <param name="findSymbolInAncestors">If the given syntax node is not itself a declaration node then there is a greater chance to find the declared symbol given %
        /// its ancestors</param>
        public static ISymbol ToSymbol( this SyntaxNode syntaxNode, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            ISymbol symbol = null;

            SyntaxNode searchedNode;

            if ( findSymbolInAncestors )
            {
                searchedNode = FindDeclarationNode( syntaxNode );
                if( searchedNode == null )
                {
                    return null;
                }
                // Switches on the kind of the original node, not the visitor's result, so the cast
                // below always matches its case.
                switch ( syntaxNode.Kind() )
                {
                    // For a declaration such as "int a, b;" only the first declarator, a, is
                    // looked up.
                    case SyntaxKind.FieldDeclaration:
                    case SyntaxKind.EventFieldDeclaration:
                        // Get the variable declaration as searched one
                        searchedNode = ((BaseFieldDeclarationSyntax)syntaxNode).Declaration.Variables[0];
                        break;
                }
            }
            else
            {
                searchedNode = syntaxNode;
            }

            // For "A.B", names is ["A","B"]: A may be found at any depth, then B must be a direct
            // child of it; any missing segment leaves the symbol null.
            if ( searchedNode.Kind() == SyntaxKind.NamespaceDeclaration )
            {
                var names = ((NamespaceDeclarationSyntax)searchedNode).Name.ToString().Split( '.' ).Select( n => n.Trim() ).ToArray();
                // FindNamespace searches all depths, so the first segment can match a nested
                // namespace of the same name.
                var namespaceSymbol = semanticModel.Compilation.GlobalNamespace.FindNamespace( names[0] );
                for ( int i = 1; i < names.Length && namespaceSymbol != null; i++ )
                {
                    namespaceSymbol = namespaceSymbol.GetNamespaceMembers().FirstOrDefault( n => n.Name == names[i] );
                }
                symbol = namespaceSymbol;
            }
            else
            {
                // Other kinds, including nodes passed unchanged when ancestor search is off, go
                // straight to the semantic model.
                symbol = semanticModel.GetDeclaredSymbol( searchedNode, cancellationToken );
            }
            return symbol;

        }

        /// <summary>
        /// Depth-first pre-order search: the namespace itself is tested first, then each child
        /// subtree in turn, returning the first match or null.
        /// </summary>
        public static INamespaceSymbol FindNamespace( this INamespaceSymbol parentNamespace, string name )
        {
            if ( parentNamespace.Name == name )
            {
                return parentNamespace;
            }

            foreach ( var namespaceSymbol in parentNamespace.GetNamespaceMembers() )
            {
                var somethingFound = namespaceSymbol.FindNamespace( name );
                if ( somethingFound != null )
                {
                    return somethingFound;
                }
            }

            return null;
        }
    }
}
