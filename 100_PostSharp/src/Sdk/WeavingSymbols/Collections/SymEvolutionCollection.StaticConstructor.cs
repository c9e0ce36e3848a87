/*
 * Holds SymEvolution elements under a parent element and role, stored through one list factory
 * shared by all instances. Its Add overloads build an evolution from a source declaration and
 * kind, optionally set a target, append it and return it. Lazy loading is switched off, so items
 * come only from adding them.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    public sealed class SymEvolutionCollection : ElementCollection<SymEvolution>
    {
        /// <summary>
        /// Set once in the static constructor and handed back by GetCollectionFactory for every
        /// instance.
        /// </summary>
        private static readonly ICollectionFactory<SymEvolution> collectionFactory;

        static SymEvolutionCollection()
        {
            collectionFactory = ListFactory<SymEvolution>.Default;
        }

        internal SymEvolutionCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        public SymEvolution Add( MetadataDeclaration source, SymEvolutionKind kind )
        {
            SymEvolution symEvolution = new SymEvolution( source, kind );
            this.Add( symEvolution );
            return symEvolution;
        }

        public SymEvolution Add( 
            MetadataDeclaration source, 
            SymEvolutionKind kind,
            MetadataDeclaration target )
        {
            SymEvolution symEvolution = new SymEvolution(source, kind);
            symEvolution.SetTarget(target);
            this.Add( symEvolution );
            return symEvolution;
        }



            protected override bool IsLazyLoadingSupported
        {
            get { return false; }
        }


        /// <summary>
        /// Throws, since IsLazyLoadingSupported reports false and there is nothing to load lazily.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }

        internal override ICollectionFactory<SymEvolution> GetCollectionFactory()
        {
            return collectionFactory;
        }

    }
}
