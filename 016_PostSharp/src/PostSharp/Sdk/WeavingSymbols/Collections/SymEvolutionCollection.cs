using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// A type-strong collection of <see cref="SymEvolution"/> instances.
    /// </summary>
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        /// <summary>
        /// One shared list factory serves all instances, so evolutions are kept in a list rather
        /// than a keyed index.
        /// </summary>
        private static readonly ICollectionFactory<SymEvolution> DefaultCollectionFactory = ListFactory<SymEvolution>.Default;

        internal SymEvolutionCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return DefaultCollectionFactory;
        }

		/// <summary>
		/// Initializes a <see cref="SymEvolution"/> element and adds it the collection.
		/// </summary>
		/// <param name="source">The <see cref="SymEvolution.Source"/> of the new <see cref="SymEvolution"/>.</param>
		/// <param name="kind">The <see cref="SymEvolution.Kind"/> of the new <see cref="SymEvolution"/>.</param>
		/// <returns>The newly created and added <see cref="SymEvolution"/>.</returns>
		public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
		{
			SymEvolution symEvolution = new SymEvolution( source, kind );
			// This resolves to the single-element Add, not to this overload. The new element is
			// returned so the caller can keep working with it.
			this.Add( symEvolution );
			return symEvolution;
		}

		/// <summary>
		/// Initializes a <see cref="SymEvolution"/> element and adds it the collection.
		/// </summary>
		/// <param name="source">The <see cref="SymEvolution.Source"/> of the new <see cref="SymEvolution"/>.</param>
		/// <param name="kind">The <see cref="SymEvolution.Kind"/> of the new <see cref="SymEvolution"/>.</param>
		/// <param name="target">The <see cref="SymEvolution.Target"/> of the new <see cref="SymEvolution"/>.</param>
		/// <returns>The newly created and added <see cref="SymEvolution"/>.</returns>
		public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target )
		{
			// Same as the two-argument overload, except that the target is also set.
			SymEvolution symEvolution = new SymEvolution( source, kind );
			// The target is set before the element is added, so the collection receives an element
			// that is already complete.
			symEvolution.SetTarget( target );
			this.Add( symEvolution );
			return symEvolution;
		}

        #region LazyLoading

        /// <summary>
        /// Gets a value indicating whether the lazy loading is active on this collection.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
                // Evolutions are recorded only through the Add overloads. DoLazyLoading throws
                // because lazy loading is off.
                return false;
            }
        }

        /// <summary>
        /// If all collection elements are not loaded, it ensures that they are.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
        #endregion
    }

}
