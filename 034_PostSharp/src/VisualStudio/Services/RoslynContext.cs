/*
 * Pairs a Roslyn symbol with the document, semantic model and syntax node it came from, for quick
 * actions. Equality and hashing follow the symbol alone. It can also build a context for the
 * symbol's containing type.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    internal partial class RoslynContext : QuickActionContext, IEquatable<RoslynContext>
    {
        [Reference]
        public Document Document { get; }

        [Reference]
        public ISymbol Symbol { get; }

        [Reference]
        public SemanticModel SemanticModel { get; }


        [Reference]
        public SyntaxNode SyntaxNode { get; }

        [Reference] public RoslynLanguageAdapter LanguageAdapter { get; }

        public bool Equals( RoslynContext other )
        {
            // Resolves to the static object.Equals, which accepts null on either side.
            return other != null && Equals( this.Symbol, other.Symbol );
        }

        public override bool Equals( object obj )
        {
            return this.Equals(obj as RoslynContext);
        }

        public override int GetHashCode()
        {
            return Symbol.GetHashCode();
        }

        protected override QuickActionContext GetDeclaringTypeContext()
        {
            if (Symbol.ContainingType != null && Symbol.ContainingType.Kind == SymbolKind.NamedType )
            {
                // Takes the containing type's declaration in this node's file, so for a partial
                // type the part beside the member is used. If no declaration is in this file, the
                // result is null.
                var reference = Symbol.ContainingType.DeclaringSyntaxReferences.FirstOrDefault(r => r.SyntaxTree.FilePath == this.SyntaxNode.SyntaxTree.FilePath);
                if (reference == null)
                    return null;

                return new RoslynContext( Symbol.ContainingType, reference.GetSyntax(), SemanticModel, Document, Cache);
            }

            return null;
        }
    }
}
