/*
 * Lazily computes and caches the syntax node identifier of its parent code element through the
 * parent's language adapter, recomputing until a non-empty identifier is stored.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services
{
    internal partial class RoslynCodeElement
    {
        [Synchronized]
        private sealed class SyntaxNodeIdentifierProvider
        { 
            private readonly RoslynCodeElement parent;
            private SyntaxNodeIdentifier value;

            public SyntaxNodeIdentifierProvider( RoslynCodeElement parent )
            {
                this.parent = parent;
            }

            public SyntaxNodeIdentifier Value
            {
                get
                {
                    // A null or empty cached identifier counts as not yet computed, so the adapter
                    // is asked again on the next read.
                    if ( this.value == null || this.value.Count == 0 )
                    {
                        if (this.parent.SyntaxNode == null)
                        {
                            // Nothing is cached here, so every later read repeats this check.
                            return null;
                        }

                        this.value = this.parent.LanguageAdapter.GetIdentifier( this.parent.SyntaxNode );

                        // An empty identifier from the adapter ends the read with an exception.
                        if ( this.value.Count == 0 )
                        {
                            throw new Exception();
                        }
                    }

                    return this.value;
                }
            }
        }


    }
}
