/*
 * Builds a dot-separated full name for a Roslyn symbol by recursively visiting its containing
 * namespaces and types before appending its own name, so segments come out outermost first.
 * GetFullName reuses one visitor per thread, clears its builder before each walk, and reads the
 * builder after the visit returns. Symbol kinds without an override here add nothing.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Text;

namespace PostSharp.VisualStudio.Package.Services
{
    internal static class SymbolExtensions
    {
        /// <summary>
        /// Each thread gets its own visitor, so concurrent calls never share a builder; the first
        /// call on a thread creates it.
        /// </summary>
        [ThreadStatic]
        private static CodeElementFullNameSymbolVisitor visitor;

        public static string GetFullName( this ISymbol symbol )
        {
            if ( visitor == null )
            {
                visitor = new CodeElementFullNameSymbolVisitor();
            }
            else
            {
                // The builder still holds the previous symbol's name, so it must be cleared before
                // the next walk.
                visitor.Reset();
            }

            visitor.Visit( symbol );
            return visitor.GetFullName();
        }

        [ThreadAffine]
        private class CodeElementFullNameSymbolVisitor : SymbolVisitor
        {
            [Reference]
            private readonly StringBuilder nameBuilder = new StringBuilder( 128 );

            public override void VisitNamespace( INamespaceSymbol symbol )
            {
                // The global namespace adds no segment, so a type declared in it yields just its
                // own name.
                if ( !symbol.IsGlobalNamespace )
                {
                    this.VisitIfNotNull( symbol.ContainingNamespace );
                    this.Append( symbol.Name );
                }
            }

            public override void VisitNamedType( INamedTypeSymbol symbol )
            {
                // A nested type visits its outer type first, which then visits the namespace,
                // giving N.Outer.Inner.
                this.VisitIfNotNull( (ISymbol) symbol.ContainingType ?? symbol.ContainingNamespace );
                this.Append( symbol.Name );
            }

            public override void VisitField( IFieldSymbol symbol )
            {
                this.VisitMember( symbol );
            }

            public override void VisitEvent( IEventSymbol symbol )
            {
                this.VisitMember( symbol );
            }

            public override void VisitMethod( IMethodSymbol symbol )
            {
                this.VisitMember( symbol );
            }

            public override void VisitProperty( IPropertySymbol symbol )
            {
                this.VisitMember( symbol );
            }

            public string GetFullName()
            {
                return this.nameBuilder.ToString();
            }

            /// <summary>
            /// A method M of type T in namespace N yields N.T.M.
            /// </summary>
            private void VisitMember( ISymbol symbol )
            {
                this.VisitIfNotNull( symbol.ContainingType );
                this.Append( symbol.Name );
            }

            private void VisitIfNotNull( ISymbol symbol )
            {
                if ( symbol != null )
                {
                    this.Visit( symbol );
                }
            }

            private void Append( string name )
            {
                // The dot goes only between segments, never before the first.
                if ( this.nameBuilder.Length > 0 )
                {
                    this.nameBuilder.Append( "." );
                }

                this.nameBuilder.Append( name );
            }

            internal void Reset()
            {
                this.nameBuilder.Clear();
            }
        }
    }
}
