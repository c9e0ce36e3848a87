using System;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Utilities;
namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// Collection of <see cref="T:SymEvolution" />.
    /// </summary>
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        /// <summary>
        /// Initializes a new <see cref="SymEvolutionCollection" />.
        /// </summary>
        /// <param name="parent">Element that owns the collection (can be <b>null</b>).</param>
        /// <param name="role">Role of the collection for the owner element.</param>
        internal SymEvolutionCollection( Element parent, string role ) : base( parent, role )
        {

        }

        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return ListFactory<SymEvolution>.Default;
        }

        /// <summary>
        /// Adds a new <see cref="SymEvolution"/> in the current collection and returns it.
        /// </summary>
        /// <param name="source">Source element (cannot be <b>null</b>).</param>
        /// <param name="kind">Evolution kind.</param>
        /// <returns>The new <see cref="SymEvolution"/>.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind)
        {
            ExceptionHelper.AssertArgumentNotNull(source, "source");

            SymEvolution evolution = new SymEvolution( source, kind );
            this.Add( evolution );
            return evolution;
        }

        /// <summary>
        /// Adds a new <see cref="SymEvolution"/> in the current collection and returns it.
        /// </summary>
        /// <param name="source">Source element (cannot be <b>null</b>).</param>
        /// <param name="kind">Evolution kind.</param>
        /// <param name="target">Target element (cannot be <b>null</b>).</param>
        /// <returns>The new <see cref="SymEvolution"/>.</returns>
        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target)
        {
            ExceptionHelper.AssertArgumentNotNull(source, "source");
            ExceptionHelper.AssertArgumentNotNull(target, "target");            

            SymEvolution evolution = new SymEvolution( source, kind );
            evolution.SetTarget( target );
            this.Add( evolution );
            return evolution;
        }
        
        protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }
        
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
