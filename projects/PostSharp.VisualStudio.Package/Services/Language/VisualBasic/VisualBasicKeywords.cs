using Microsoft.CodeAnalysis.VisualBasic;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    /// <summary>
    /// Tells whether a name is a Visual Basic keyword, which must be escaped in brackets when written as an attribute
    /// name. Declared in no part: written from its callers (the attribute helpers), on Roslyn's keyword table.
    /// </summary>
    internal static class VisualBasicKeywords
    {
        public static bool IsKeyword( string name ) => SyntaxFacts.GetKeywordKind( name ) != SyntaxKind.None;
    }
}
