/*
 * Gets the location of a syntax node's identifier from the adapter for that node's language,
 * returning null for a null node instead of throwing.
 */
using System.Diagnostics.Contracts;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.SinceVS140.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    public static class SyntaxNodeExtensions
    {
        [Pure]
        public static Location GetIdentifierLocation(this SyntaxNode syntaxNode)
        {
            if (syntaxNode == null)
            {
                return null;
            }

            return RoslynLanguageAdapterFactory.Create(syntaxNode).GetIdentifierLocation(syntaxNode);
        }
    }
}
