using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    // The Roslyn name of the language, by which the language service picks the adapter of a syntax node, a symbol
    // or a project (RoslynLanguageService.GetLanguageAdapter); no copy of the adapter declares it.
    internal partial class CSharpLanguageAdapter
    {
        public const string RoslynName = LanguageNames.CSharp;
    }
}

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    internal partial class VisualBasicLanguageAdapter
    {
        public const string RoslynName = LanguageNames.VisualBasic;
    }
}
