/*
 * Chooses the Roslyn language adapter for a syntax node, symbol, context or code element by
 * reading its language name. Every overload ends in the string overload, which builds a new
 * adapter on each call. Only C# and Visual Basic are accepted.
 */
using System;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Services.Language;
using R_C_Sharp = PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp;
using R_VB = PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    internal static class RoslynLanguageAdapterFactory
    {
        public static IRoslynLanguageAdapter Create(SyntaxNode node)
        {
            return Create(node.Language);
        }

        public static IRoslynLanguageAdapter Create(ISymbol symbol)
        {
            return Create(symbol.Language);
        }

        /// <summary>
        /// The context's sources are checked in a fixed order: syntax node, then symbol, then
        /// semantic model. The first one that is not null decides the language. If all three are
        /// null, InvalidOperationException is thrown.
        /// </summary>
        public static IRoslynLanguageAdapter Create(RoslynContext context)
        {
            if (context.SyntaxNode != null)
            {
                return Create(context.SyntaxNode.Language);
            }

            if (context.Symbol != null)
            {
                return Create(context.Symbol.Language);
            }

            if (context.SemanticModel != null)
            {
                return Create(context.SemanticModel.Language);
            }

            throw new InvalidOperationException("Cannot identify language.");
        }

        public static IRoslynLanguageAdapter Create(RoslynCodeElement codeElement)
        {
            return Create(codeElement.Language);
        }

        /// <summary>
        /// Names are matched exactly against Roslyn's LanguageNames constants. Any other name, null
        /// included, throws ArgumentException naming this parameter.
        /// </summary>
        public static IRoslynLanguageAdapter Create(string languageName)
        {
            switch (languageName)
            {
                case LanguageNames.VisualBasic:
                    return new R_VB.VisualBasicLanguageAdapter();

                case LanguageNames.CSharp:
                    return new R_C_Sharp.CSharpLanguageAdapter();
                
                default:
                    throw new ArgumentException(string.Format("{0} language is not supported.", languageName), "languageName");
            }
        }
    }
}
