using System;

using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymEvolution"/> elements.
    /// </summary>
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        /// <summary>
        /// One shared factory for all evolution collections; it must stay free of per-instance
        /// state.
        /// </summary>
        private static readonly ICollectionFactory<SymEvolution> ListFactory;

        /// <summary>
        /// Initializes a new <see cref="SymEvolutionCollection"/> collection.
        /// </summary>
        /// <param name="parent">The collection's parent element.</param>
        /// <param name="role">Collection's role (see class description).</param>
        internal SymEvolutionCollection(Element parent, string role)
            : base(parent, role)
        {
        }

        /// <summary>
        /// List-backed storage keeps evolutions in the order Add appended them.
        /// </summary>
        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return SymEvolutionCollection.ListFactory;
        }

        /// <summary>
        /// Adds a new element in the collection.
        /// </summary>
        /// <param name="source">Evolution source.</param>
        /// <param name="kind">Kind of evolution.</param>
        /// <returns>The newly created <see cref="SymEvolution"/> element.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
        {
            // The null check runs before the evolution is built, so a null source leaves the
            // collection unchanged.
            ExceptionHelper.AssertArgumentNotNull( source, "source" );

            SymEvolution evolution = new SymEvolution( source, kind );
            // Goes through the base collection's Add, so the new element is attached to this
            // collection like any other added element.
            this.Add( evolution );
            return evolution;
        }

        /// <summary>
        /// Adds a new element in the collection.
        /// </summary>
        /// <param name="source">Evolution source.</param>
        /// <param name="kind">Kind of evolution.</param>
        /// <param name="target">Evolution target.</param>
        /// <returns>The newly created <see cref="SymEvolution"/> element.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target )
        {
            // Both arguments are checked before anything is created, so a failure on either adds
            // nothing.
            ExceptionHelper.AssertArgumentNotNull( source, "source" );
            ExceptionHelper.AssertArgumentNotNull( target, "target" );

            SymEvolution evolution = new SymEvolution( source, kind );
            // The target is set before the evolution joins the collection, so it is never visible
            // in the collection without one.
            evolution.SetTarget( target );
            this.Add( evolution );
            return evolution;
        }



        /// <summary>
        /// Returns a value indicating whether lazy loading is supported.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            // Evolutions come only from the Add overloads or direct additions, never from lazy
            // loading.
            get { return false; }
        }


        /// <summary>
        /// Performs actual lazy loading of the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // Should not be reached, as lazy loading is reported as unsupported.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Assigns the shared factory once, before GetCollectionFactory can be called.
        /// </summary>
        static SymEvolutionCollection()
        {
            ListFactory = ListFactory<SymEvolution>.Default;
        }
    }
}
