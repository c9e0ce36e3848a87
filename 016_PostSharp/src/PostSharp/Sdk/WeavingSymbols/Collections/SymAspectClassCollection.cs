/*
 * Keeps aspect-class symbols indexed by their class declaration. The shared factory makes the
 * collection's loaded items an AspectClassIndex, a dictionary-backed index keyed by
 * ClassDeclaration. FindOrCreate looks items up through that index and, when asked, creates and
 * adds a missing one. Lazy loading is off, so DoLazyLoading throws if ever reached.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.WeavingSymbols.Collections
{
    /// <summary>
    /// A type-strong collection of <see cref="SymAspectClass"/> instances.
    /// </summary>
    public sealed class SymAspectClassCollection : ElementCollection<SymAspectClass>
    {
        /// <summary>
        /// One factory is shared by every instance, but each CreateCollection call returns a new
        /// AspectClassIndex, so collections never share storage.
        /// </summary>
        private static readonly ICollectionFactory<SymAspectClass> DefaultCollectionFactory = new AspectClassIndexFactory();

        internal SymAspectClassCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        private sealed class AspectClassIndex : Index<MetadataDeclaration, SymAspectClass>
        {
            public AspectClassIndex()
                : base( DictionaryFactory<MetadataDeclaration, SymAspectClass>.Default )
            {
            }

            /// <summary>
            /// Two items with the same ClassDeclaration get the same key; FindOrCreate then returns
            /// only the first one.
            /// </summary>
            protected override MetadataDeclaration GetItemKey(SymAspectClass item)
            {
                return item.ClassDeclaration;
            }
        }

        private class AspectClassIndexFactory : IndexFactory<MetadataDeclaration, SymAspectClass>
        {
            public override ICollection<SymAspectClass> CreateCollection()
            {
                return new AspectClassIndex();
            }
        }

        internal override ICollectionFactory<SymAspectClass> GetCollectionFactory()
        {
            return DefaultCollectionFactory;
        }

        #region LazyLoading

        /// <summary>
        /// Gets a value indicating whether the lazy loading is active on this collection.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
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

        /// <summary>
        /// For example, on an empty collection, a call with create true builds a SymAspectClass for
        /// the declaration and adds it. A second call with the same declaration finds that item in
        /// the index and returns the same instance. With create false, a miss returns null.
        /// </summary>
        internal SymAspectClass FindOrCreate( MetadataDeclaration declaration, bool create )
        {
            SymAspectClass cachedAspectClass;

            // The cast depends on GetCollectionFactory producing AspectClassIndex collections. Changing
            // the factory breaks this method.
            Index<MetadataDeclaration, SymAspectClass> index = (Index<MetadataDeclaration, SymAspectClass>) this.GetLoadedItems();

            
            // A null index, when no loaded items exist yet, counts as a miss.
            if ( index == null || !index.TryGetFirstValueByKey( declaration, out cachedAspectClass ) )
            {
                if ( create )
                {
                    cachedAspectClass = new SymAspectClass( declaration );
                    this.Add( cachedAspectClass );
                }
                else
                {
                    cachedAspectClass = null;
                }
            }

            return cachedAspectClass;
        }

    }

}
