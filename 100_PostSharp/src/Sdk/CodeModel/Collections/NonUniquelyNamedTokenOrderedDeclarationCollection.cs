#pragma warning disable CS0436 
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Token-ordered collection that also indexes names case-sensitively and allows duplicate
    /// names.
    /// </summary>
    public abstract class NonUniquelyNamedTokenOrderedDeclarationCollection<T> : TokenOrderedDeclarationCollection<T> where T : NamedMetadataDeclaration
    {
        /// <summary>
        /// One shared factory per emit mode. Each collection picks one when its implementation is
        /// created.
        /// </summary>
        private static readonly CollectionImplFactory orderedEmitFactory = new CollectionImplFactory(true);
        private static readonly CollectionImplFactory unorderedEmitFactory = new CollectionImplFactory(false);


        internal NonUniquelyNamedTokenOrderedDeclarationCollection( Declaration parent, string role )
            : base(parent, role)
        {}


        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            // Both factories build CollectionImpl, which the name lookups below cast to. This
            // keeps the name index in either emit mode.
            return this.RequiresEmitOrdering ? orderedEmitFactory : unorderedEmitFactory;
        }

        /// <summary>
        /// Gets all declarations having a specified name.
        /// </summary>
        /// <param name="name">Requested name.</param>
        /// <returns>Collection of all declarations having the specified name.</returns>
        public IEnumerable<T> GetByName(string name)
        {
            CollectionImpl impl = (CollectionImpl)this.Implementation;
            // No implementation means no items, so the result is empty.
            if (impl == null)
                return EmptyCollection<T>.GetInstance();

            return impl.GetByName(name);
        }


        /// <summary>
        /// Gets the value stored in the collection which has a given <b>name</b>. 
        /// </summary>
        /// <param name="name">Requested name.</param>
        /// <returns>
        /// Value stored in the collection which has a given <b>name</b>, of null item
        /// having this value is not found in the collection.
        /// </returns>
        public T GetOneByName(string name)
        {
            CollectionImpl impl = (CollectionImpl)this.Implementation;
            if (impl == null)
                return null;

            // With duplicate names, only the first match is returned.
            return impl.GetOneByName(name);
        }


        /// <summary>
        /// Returns the name unique in this collection, based on the specified format, which must 
        /// contain a {0} placeholder. The method first mats the placeholder with the empty string,
        /// and then with 2, 3, etc.
        /// </summary>
        /// <param name="format">Format taking a placeholder <b>{0}</b>.</param>
        /// <returns>String following the specified format, which is not used in this list.</returns>
        public string GetUniqueName( string format )
        {
            // Try with an empty string first.
            string name = string.Format( CultureInfo.InvariantCulture, format, "" );
            // The bare name is tried first. For example, "field{0}" gives "field", then "field2",
            // "field3" and so on; "field1" is never produced.
            if (GetOneByName( name ) == null)
                return name;

            // No, then try with a number.
            int i = 2;
            // Numbering starts at 2, so the bare name counts as the first instance.
            while (true)
            {
                name = string.Format( CultureInfo.InvariantCulture, format, i );
                if (GetOneByName( name ) == null)
                    break;

                i++;
            }

            return name;
        }


        internal void OnItemNameChanged( T item, string oldName )
        {
            CollectionImpl impl = (CollectionImpl)base.Implementation;

            // Moves the item's name-index entry from oldName to its current name.
            impl.OnItemNameChanged( item, oldName );
        }


        #region Collection implementation

        private class CollectionImpl : TokenOrderedDeclarationCollectionImpl
        {
            /// <summary>
            /// Slot of the name index in both factory arrays. Slot 0 holds the token index or a
            /// list.
            /// </summary>
            private const int NameIndex = 1;

            private static readonly ICollectionFactory<T>[] orderedEmitIndexFactories 
                = new ICollectionFactory<T>[]
                      {
                          MetadataTokenIndexFactory,
                          NonUniqueNameIndexFactory<T>.CaseSensitive
                      };

            /// <summary>
            /// Slot 0 is a plain list here, which is enough because GetByEmitOrder only uses the
            /// token index in ordered mode.
            /// </summary>
            private static readonly ICollectionFactory<T>[] unorderedEmitIndexFactories
                = new ICollectionFactory<T>[]
                      {
                          ListFactory<T>.Default,
                          NonUniqueNameIndexFactory<T>.CaseSensitive
                      };

            public CollectionImpl( int capacity, bool orderedEmit) : base( orderedEmit ? orderedEmitIndexFactories : unorderedEmitIndexFactories, capacity )
            {
            }

            public T GetOneByName( string name )
            {
                this.TryGetFirstValueByKey(NameIndex, name, out T declaration);
                return declaration;
            }

            public IEnumerable<T> GetByName( string name )
            {
                return GetValuesByKey(NameIndex, name);
            }

            internal void OnItemNameChanged( T item, string oldName )
            {
                // Re-keys the item in the name index: it is found under oldName and filed under
                // its current name.
                this.OnItemPropertyChanged(NameIndex, item, oldName);
            }

        }

        private class CollectionImplFactory : IndexedCollectionFactory<T>
        {
            private readonly bool orderedEmit;

            public CollectionImplFactory(bool orderedEmit)
            {
                this.orderedEmit = orderedEmit;
            }

            protected override IndexedCollection<T> CreateCollection(int capacity)
            {
                return new CollectionImpl( capacity, orderedEmit );
            }
        }

        #endregion
    }
}
