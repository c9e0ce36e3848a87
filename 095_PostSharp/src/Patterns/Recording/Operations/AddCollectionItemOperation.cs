/*
 * Records one item inserted into an AdvisableCollection so the change can be replayed. Undo
 * removes the same item at the same index, and Redo inserts it again. Both enter the advice chain
 * at the advice captured when the change was recorded, then call the collection's RaiseEvents.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableCollection{T}"/>.
    /// </summary>
    public sealed class AddCollectionItemOperation<T> : CollectionOperation<T>
    {
        readonly T item;


        readonly int index;


        internal AddCollectionItemOperation( AdvisableCollection<T> collection, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvise, int index, T item )
            : base( collection, nextAdvise )
        {
            this.index = index;
            this.item = item;
        }

        public override int NewIndex => this.index;

        public override T NewItem => this.item;

        protected internal override void Undo( ReplayContext context )
        {
            // Reversing an insert means removing the recorded item at the recorded index. The
            // advice gets the iterator for the next advice so the rest of the chain still runs.
            this.Advice.RemoveItem( this.index, this.item, this.GetNextAdviceIterator() );
            this.Collection.RaiseEvents();
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.InsertItem( this.index, this.item, this.GetNextAdviceIterator() );
            this.Collection.RaiseEvents();
        }

        public override OperationKind OperationKind { get { return OperationKind.InsertCollectionItem; } }
    }
}
