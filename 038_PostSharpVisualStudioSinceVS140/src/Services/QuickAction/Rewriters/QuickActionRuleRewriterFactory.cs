/*
 * Keeps one builder function per rewriter type: Register stores it under the type, and Create
 * looks up the requested type and calls its builder with the given RoslynContext.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters
{
    [Synchronized]
    class QuickActionRuleRewriterFactory
    {
        [Child( ItemsRelationship = PostSharp.Patterns.Model.RelationshipKind.Subtree )]
        AdvisableDictionary<Type, Func<RoslynContext, IDocumentRewriter>> factories =
            new AdvisableDictionary<Type, System.Func<RoslynContext, IDocumentRewriter>>();
        
        public void Register<TRewriter>( Func<RoslynContext, TRewriter> factory )
            where TRewriter : class, IDocumentRewriter
        {
            // Registering a type again replaces its earlier builder. The class constraint lets the
            // typed delegate be stored as a builder of IDocumentRewriter.
            this.factories[typeof(TRewriter)] = factory;
        }

        public TRewriter Create<TRewriter>( RoslynContext context )
            where TRewriter : class, IDocumentRewriter
        {
            if (this.factories.TryGetValue( typeof(TRewriter), out var factory ))
            {
                // The cast holds because entries are only stored by Register under their own type.
                return (TRewriter) factory( context );
            }
            else
            {
                // Asking for a type with no builder throws instead of returning null.
                throw new InvalidOperationException( $"No rewriter registered for {typeof( TRewriter ).FullName}." );
            }
        }
    }
}
