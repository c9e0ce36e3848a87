/*
 * Declaration collection whose storage depends on RequiresEmitOrdering. When it is true, items
 * live in an IndexedCollection whose first index is keyed by metadata token, so they can be read
 * back sorted by token. When it is false, a plain list is used and its own order is returned.
 * GetByEmitOrder hides this difference and yields an empty collection while nothing has been
 * stored.
 */
#pragma warning disable CS0436

using System.Collections.Generic;

using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public abstract class TokenOrderedDeclarationCollection<T> : ElementCollection<T> where T : MetadataDeclaration
    {
        private static readonly TokenOrderedDeclarationCollectionImplFactory factory = new TokenOrderedDeclarationCollectionImplFactory();

        /// <summary>
        /// Consulted both when storage is created and on every GetByEmitOrder call, which casts
        /// that storage to the indexed type, so an instance has to keep giving the same answer.
        /// </summary>
        protected abstract bool RequiresEmitOrdering { get; }

        internal TokenOrderedDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            if ( this.RequiresEmitOrdering )
                return factory;
            else
                return ListFactory<T>.Default;
        }

        /// <summary>
        /// Gets a collection view of all declarations, ordered by emit order.
        /// </summary>
        public IEnumerable<T> GetByEmitOrder()
        {
            // Cast down strongly typed collection
            if (this.RequiresEmitOrdering)
            {
                TokenOrderedDeclarationCollectionImpl impl = (TokenOrderedDeclarationCollectionImpl)this.Implementation;
                if (impl == null)
                    return EmptyCollection<T>.GetInstance();
                else
                    return impl.GetByEmitOrder();
            }
            else
            {
                // Without emit ordering, the stored list itself is returned, in whatever order it
                // holds its items.
                return this.Implementation ?? EmptyCollection<T>.GetInstance();
            }
        }


        #region Collection implementation

        internal class TokenOrderedDeclarationCollectionImpl : IndexedCollection<T>
        {
            /// <summary>
            /// GetByEmitOrder reads this slot, so when emit ordering is required the first factory
            /// passed to the impl must build the token index.
            /// </summary>
            protected const int TokenIndex = 0;

            protected static readonly MetadataTokenIndexFactory<T> MetadataTokenIndexFactory = new MetadataTokenIndexFactory<T>();

            public TokenOrderedDeclarationCollectionImpl( int capacity )
                : base(new ICollectionFactory<T>[] {MetadataTokenIndexFactory}, capacity)
            {}

            protected TokenOrderedDeclarationCollectionImpl( ICollectionFactory<T>[] indexFactories, int capacity ) 
                : base( indexFactories, capacity )
            {}

            public IEnumerable<T> GetByEmitOrder()
            {
                return GetOrderedValues(TokenIndex);
            }
        }

        private class  TokenOrderedDeclarationCollectionImplFactory : IndexedCollectionFactory<T>
        {
            protected override IndexedCollection<T> CreateCollection( int capacity)
            {
                return new TokenOrderedDeclarationCollectionImpl( capacity );
            }
        }

        #endregion
    }
}
