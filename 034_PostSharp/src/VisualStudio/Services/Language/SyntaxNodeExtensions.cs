/*
 * Adds an extension method that finds the identifier location of a Roslyn syntax node, using the
 * language adapter that RoslynLanguageService returns for that node.
 */
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Services.Language
{
    public static class SyntaxNodeExtensions
    {
        public static Location GetIdentifierLocation(this SyntaxNode syntaxNode)
        {
            // A null node returns a null location and never reaches the adapter lookup.
            if (syntaxNode == null)
            {
                return null;
            }
            
            var adapter = RoslynLanguageService.GetLanguageAdapter(syntaxNode);

            return adapter.GetIdentifierLocation(syntaxNode);
        }
    }
}
