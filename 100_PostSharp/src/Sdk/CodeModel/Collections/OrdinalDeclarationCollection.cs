/*
 * Declaration collection kept in an integer index keyed by each item's ordinal, so items are
 * looked up by ordinal and not by their position in the collection. All instances share one index
 * factory. When an item's ordinal changes, it has to be re-filed through OnItemOrdinalChanged.
 * Writing through the indexer and the position-based IList operations throw NotSupportedException,
 * since positions and ordinals differ here.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public abstract class OrdinalDeclarationCollection<T> : ElementCollection<T>, IList<T>
        where T : Declaration, IPositioned
    {
        private static readonly PostSharp.Sdk.Collections.OrdinalIndexFactory<T> ordinalIndexFactory = PostSharp.Sdk.Collections.OrdinalIndexFactory<T>.UniqueInstance;

        internal OrdinalDeclarationCollection( Declaration parent, string role )
            : base( parent, role )
        {
        }

        protected internal IIndex<int, T> Implementation
        {
            get { return (IIndex<int, T>) base.Implementation;  }
        }


        internal sealed override ICollectionFactory<T> GetCollectionFactory()
        {
            return ordinalIndexFactory;
        }

        /// <summary>
        /// Gets the n-th (non-null) item of the collection using the <b>ordinal</b> (not the position).
        /// </summary>
        /// <param name="index">
        /// The zero-based one-dimension index.
        /// </param>
        /// <returns>
        /// The value of the n-th item of the collection.
        /// </returns>
        public T this[int index]
        {
            get
            {
                IIndex<int, T> i = this.Implementation;

                // A missing implementation means nothing has been added yet, so every ordinal
                // gives null.
                if (i == null)
                    return null;
                else
                    return i.GetFirstValueByKey( index );
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        internal void OnItemOrdinalChanged( T item, int oldOrdinal )
        {
            IIndex<int, T> i = this.Implementation;

            // The old ordinal is needed to find the item where the index still holds it; re-adding
            // then files it under its current ordinal.
            i.Remove( item, oldOrdinal );
            i.Add( item );
        }

        int IList<T>.IndexOf( T item )
        {
            throw new NotSupportedException();
        }

        void IList<T>.Insert( int index, T item )
        {
            throw new NotSupportedException();
        }


        void IList<T>.RemoveAt( int index )
        {
            throw new NotSupportedException();
        }
    }
}
