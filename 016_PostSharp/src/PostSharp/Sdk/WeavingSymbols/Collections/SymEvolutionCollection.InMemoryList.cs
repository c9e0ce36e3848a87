/*
 * Keeps SymEvolution elements of a parent element in a list-backed collection with no lazy
 * loading, so its contents are what callers add. Each Add overload checks its arguments, builds
 * the evolution from the source and kind, sets the target when one is given, then adds the new
 * element and returns it to the caller.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        internal SymEvolutionCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return ListFactory<SymEvolution>.Default;
        }

        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
        {
            ExceptionHelper.AssertArgumentNotNull( source, "source" );
            SymEvolution sym = new SymEvolution( source, kind );
            this.Add( sym );
            return sym;
        }

        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target )
        {
            ExceptionHelper.AssertArgumentNotNull( source, "source" );
            ExceptionHelper.AssertArgumentNotNull( target, "target" );
            SymEvolution sym = new SymEvolution( source, kind );
            // The target is set before adding, so the element is already complete when it enters
            // the collection.
            sym.SetTarget( target );
            this.Add( sym );
            return sym;
        }

        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Lazy loading is reported as unsupported, so this method throws if it is ever called.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
