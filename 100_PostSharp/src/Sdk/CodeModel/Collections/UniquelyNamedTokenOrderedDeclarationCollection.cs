#pragma warning disable CS0436

using PostSharp.Sdk.Collections;
using System;
using System.Globalization;

namespace PostSharp.Sdk.CodeModel.Collections
{
    using System.Collections.Generic;

    /// <summary>
    /// Token-ordered collection with a unique name index, so each name maps to at most one
    /// declaration.
    /// </summary>
    public abstract class UniquelyNamedTokenOrderedDeclarationCollection<T> : TokenOrderedDeclarationCollection<T>
        where T : NamedMetadataDeclaration
    {

        private static readonly CollectionImplFactory orderedEmitFactory = new CollectionImplFactory(true);
        private static readonly CollectionImplFactory unorderedEmitFactory = new CollectionImplFactory(false);


        internal UniquelyNamedTokenOrderedDeclarationCollection( Declaration parent, string role )
            : base(parent, role)
        {}


        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            // Both factories build CollectionImpl, which GetByName casts to.
            return this.RequiresEmitOrdering ? orderedEmitFactory : unorderedEmitFactory;
        }

        /// <summary>
        /// Returns the name unique in this collection, based on the specified format, which takes a
        /// {0} placeholder (a name without one gets the number at its end).
        /// </summary>
        /// <param name="format">Format taking a placeholder <b>{0}</b>, or a name.</param>
        /// <returns>String following the specified format, which is not used in this collection.</returns>
        public string GetUniqueName( string format, int? startIndex = null )
        {
            // Checking for "{0" rather than "{0}" also accepts formatted placeholders such as
            // "{0:D2}". A name without a placeholder (as the weaver's special names are) is numbered at its end.
            if (!format.Contains( "{0" ))
                format += "{0}";

            // Try with an empty string first.
            string name;


            // Without startIndex, the bare name is tried first and numbering then starts at 0. For
            // example, "m{0}" gives "m", "m0", "m1". With startIndex 5 there is no bare attempt,
            // and the order is "m5", "m6".
            if (!startIndex.HasValue)
            {
                name = string.Format(CultureInfo.InvariantCulture, format, "");
                if (GetByName(name) == null)
                    return name;
            }

            // No, then try with a number.
            int i = startIndex.GetValueOrDefault();
            // Returns the first candidate that no item uses.
            while (true)
            {
                name = string.Format( CultureInfo.InvariantCulture, format, i );
                if (GetByName( name ) == null)
                    return name;

                i++;
            }
        }

        /// <summary>
        /// Gets the value stored in the collection which has a given <b>name</b>. 
        /// </summary>
        /// <param name="name">Requested name.</param>
        /// <returns>
        /// Value stored in the collection which has a given <b>name</b>, of null item
        /// having this value is not found in the collection.
        /// </returns>
        public T GetByName(string name)
        {
            CollectionImpl impl = (CollectionImpl)this.Implementation;
            // No implementation means no items, so the lookup yields null.
            if (impl == null)
                return null;

            return impl.GetByName(name);
        }

        internal void OnItemNameChanged( T item, string oldName )
        {
            CollectionImpl impl = (CollectionImpl)base.Implementation;

            impl.OnItemNameChanged( item, oldName );
        }


        #region Collection implementation

        private class CollectionImpl : TokenOrderedDeclarationCollectionImpl
        {
            /// <summary>
            /// Slot of the unique name index in both factory arrays. Slot 0 holds the token index
            /// or a list.
            /// </summary>
            private const int NameIndex = 1;

            private static readonly ICollectionFactory<T>[] orderedEmitIndexFactories 
                = new ICollectionFactory<T>[]
                      {
                          MetadataTokenIndexFactory,
                          UniqueNameIndexFactory<T>.Instance
                      };

            /// <summary>
            /// Slot 0 is a plain list here, which is enough because GetByEmitOrder only uses the
            /// token index in ordered mode.
            /// </summary>
            private static readonly ICollectionFactory<T>[] unorderedEmitIndexFactories
                = new ICollectionFactory<T>[]
                      {
                          ListFactory<T>.Default,
                          UniqueNameIndexFactory<T>.Instance
                      };

            public CollectionImpl( int capacity, bool orderedEmit) : base( orderedEmit ? orderedEmitIndexFactories : unorderedEmitIndexFactories, capacity )
            {
            }

            public T GetByName( string name )
            {
                // With a unique index there is at most one match. A missing name yields null.
                this.TryGetFirstValueByKey(NameIndex, name, out T declaration);
                return declaration;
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
