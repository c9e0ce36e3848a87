using System;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="SymEvolution"/>.
    /// </summary>
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        private static readonly ICollectionFactory<SymEvolution> collectionFactory = ListFactory<SymEvolution>.Default;

        /// <summary>
        /// Initializes a new <see cref="SymEvolutionCollection"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="Element"/>.</param>
        /// <param name="role">Role played by the elements in the collection
        /// in respect to their parent element (typically a constant string).</param>
        internal SymEvolutionCollection( Element parent, string role )
            : base( parent, role )
        { }

        /// <summary>
        /// Gets the collection factory (when the collection is writeable).
        /// </summary>
        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return collectionFactory;
        }

        /// <summary>
        /// Adds a new <see cref="SymEvolution"/> to the current collection.
        /// </summary>
        /// <param name="source">Declaration source of the evolution operation.</param>
        /// <param name="kind">Kind of operation.</param>
        /// <remarks>
        /// The subsequently created <see cref="SymEvolution"/> must be configured in order for the evolution to succeed.
        /// </remarks>
        /// <returns>The newly created <see cref="SymEvolution"/> element.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
        {
            ExceptionHelper.AssertArgumentNotNull( source, "source" );

            SymEvolution evolution = new SymEvolution( source, kind );
            this.Add( evolution );
            return evolution;
        }

        /// <summary>
        /// Adds a new <see cref="SymEvolution"/> to the current collection.
        /// </summary>
        /// <param name="source">Declaration source of the evolution operation.</param>
        /// <param name="kind">Kind of operation.</param>
        /// <param name="target">Declaration target of the evolution operation.</param>
        /// <returns>The newly created <see cref="SymEvolution"/> element.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target )
        {
            ExceptionHelper.AssertArgumentNotNull( source, "source" );
            ExceptionHelper.AssertArgumentNotNull( target, "target" );

            SymEvolution evolution = new SymEvolution( source, kind );
            evolution.SetTarget( target );
            this.Add( evolution );
            return evolution;
        }

        /// <summary>
        /// Gets a value indicating whether the collection is lazily loaded.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }

        /// <summary>
        /// When overriden in a derived class, effectively loads the content of
        /// the current collection, that is, add the items that must be present
        /// in the collection.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }

    }
}
