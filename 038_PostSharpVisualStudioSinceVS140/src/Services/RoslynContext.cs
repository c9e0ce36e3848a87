/*
 * Holds the document, symbol, semantic model, syntax node and language adapter that describe where
 * a quick action applies. Equality and hashing depend only on the symbol, so two contexts over
 * different nodes of one symbol compare equal.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using PostSharp.VisualStudio.SinceVS140.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    [Immutable]
    internal abstract class RoslynContext : QuickActionContext, IEquatable<RoslynContext>
    {
        [Reference]
        public Document Document { get; }

        [Reference]
        public ISymbol Symbol { get; }

        [Reference]
        public SemanticModel SemanticModel { get; }

        [Reference]
        public SyntaxNode SyntaxNode { get; }
        
        [Reference]
        public IRoslynLanguageAdapter LanguageAdapter { get; }
        
        public bool Equals( RoslynContext other )
        {
            return other != null && Equals( this.Symbol, other.Symbol );
        }

        public override bool Equals( object obj )
        {
            if ( obj == null )
            {
                return false;
            }

            if ( !( obj is RoslynContext c ) )
            {
                return false;
            }

            return this.Equals( c );
        }

        /// <summary>
        /// Hashing only the symbol keeps the hash consistent with Equals, which compares nothing
        /// else.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Symbol.GetHashCode();
        }
    }
}
