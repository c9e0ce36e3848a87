/*
 * Records the clearing of an AdvisableCollection together with a snapshot of the items it held.
 * Redo clears it again through ClearItems. Undo rebuilds the contents by reinserting every saved
 * item at its old position. Both end by calling the collection's RaiseEvents.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableCollection{T}.Clear"/>.
    /// </summary>
    public sealed class ClearCollectionOperation<T> : CollectionOperation<T>
    {
        readonly T[] items;


        internal ClearCollectionOperation( AdvisableCollection<T> collection, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvise, T[] oldItems )
            : base( collection, nextAdvise )
        {
            this.items = oldItems;
        }

        public ReadOnlyArray<T> OldItems => new ReadOnlyArray<T>( this.items );

        protected internal override void Undo( ReplayContext context )
        {
            // With a null snapshot nothing is reinserted, but RaiseEvents still runs.
            if ( this.items != null )
            {
                ICollectionDynamicAdvice<T> self = this.Advice;
                // One next-advice iterator is fetched once and reused for every insert.
                var nextIterator = this.GetNextAdviceIterator();

                // Starting from the cleared collection, inserting at i in ascending order restores
                // the saved order. For example, items [a, b, c] go to positions 0, 1 and 2.
                for ( var i = 0; i < this.items.Length; i++ )
                {
                    self.InsertItem( i, this.items[i], nextIterator );
                }
            }

            this.Collection.RaiseEvents();
        }



        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.ClearItems( this.GetNextAdviceIterator() );
            this.Collection.RaiseEvents();
        }

        public override OperationKind OperationKind { get { return OperationKind.ClearCollection; } }
    }
}
