/*
 * Builds a dotted full name for a Roslyn symbol by visiting it and then, recursively, its
 * containers from the outermost inward, so each container's name is written before the symbol's
 * own. For example, parameter x of method M in class C in namespace A.B gives "A.B.C.M@x". Names
 * carry no type arguments or parameter lists. Symbol kinds without an override here add nothing,
 * so they yield an empty string.
 */
using System;
using System.Text;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    internal static class SymbolExtensions
    {
        /// <summary>
        /// Each thread gets its own visitor. A [ThreadStatic] initializer would run on only one
        /// thread, so the visitor is created lazily in GetFullName instead.
        /// </summary>
        [ThreadStatic]
        private static CodeElementFullNameSymbolVisitor visitor;

        public static string GetFullName(this ISymbol symbol)
        {
            if (visitor == null)
            {
                visitor = new CodeElementFullNameSymbolVisitor();
            }
            else
            {
                // The builder keeps its text between calls, so without clearing it each new name
                // would be appended to the previous one.
                visitor.Reset();
            }

            visitor.Visit(symbol);
            return visitor.GetFullName();
        }

        [ThreadAffine]
        private class CodeElementFullNameSymbolVisitor : SymbolVisitor
        {
            [Reference]
            private readonly StringBuilder nameBuilder = new StringBuilder(128);

            public override void VisitNamespace(INamespaceSymbol symbol)
            {
                // The global namespace adds no segment, so names start at the first real
                // namespace.
                if (!symbol.IsGlobalNamespace)
                {
                    VisitIfNotNull(symbol.ContainingNamespace);
                    Append(symbol.Name);
                }
            }

            public override void VisitNamedType(INamedTypeSymbol symbol)
            {
                // A nested type visits its outer type, which in turn covers the namespace. Only a
                // top-level type visits its namespace directly, so the namespace is never written
                // twice.
                if (!VisitIfNotNull(symbol.ContainingType))
                {
                    VisitIfNotNull(symbol.ContainingNamespace);
                }

                Append(symbol.Name);
            }

            public override void VisitField(IFieldSymbol symbol)
            {
                this.VisitMember(symbol);
            }

            public override void VisitEvent(IEventSymbol symbol)
            {
                this.VisitMember(symbol);
            }

            public override void VisitMethod(IMethodSymbol symbol)
            {
                this.VisitMember(symbol);
            }

            public override void VisitProperty(IPropertySymbol symbol)
            {
                this.VisitMember(symbol);
            }

            public override void VisitParameter(IParameterSymbol symbol)
            {
                VisitIfNotNull(symbol.ContainingSymbol);
                // The '@' is appended directly rather than through Append, so no '.' goes before
                // it.
                nameBuilder.Append('@');
                nameBuilder.Append(symbol.Name);
            }

            public string GetFullName()
            {
                return nameBuilder.ToString();
            }

            private void VisitMember(ISymbol symbol)
            {
                VisitIfNotNull(symbol.ContainingType);
                Append(symbol.Name);
            }

            private bool VisitIfNotNull(ISymbol symbol)
            {
                if (symbol != null)
                {
                    this.Visit(symbol);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A '.' is inserted only when text already exists, so the first segment has no leading
            /// separator.
            /// </summary>
            private void Append(string name)
            {
                if (nameBuilder.Length > 0)
                {
                    nameBuilder.Append(".");
                }

                nameBuilder.Append(name);
            }

            internal void Reset()
            {
                nameBuilder.Clear();
            }
        }
    }
}
