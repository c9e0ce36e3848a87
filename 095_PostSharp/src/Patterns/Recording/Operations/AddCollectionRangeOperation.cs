/*
 * Records a contiguous block of items inserted into an AdvisableCollection from one starting
 * index. Undo takes the block out through RemoveMany, and Redo puts it back through InsertMany.
 * Each starts at the advice captured at recording time, hands on the following iterator, and then
 * calls the collection's RaiseEvents.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableCollection{T}"/>.
    /// </summary>
    public sealed class AddCollectionRangeOperation<T> : CollectionOperation<T>
    {
        private readonly int index;
        private readonly T[] items;

        internal AddCollectionRangeOperation( AdvisableCollection<T> collection, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvise, int index, T[] items )
            : base( collection, nextAdvise )
        {
            this.index = index;
            this.items = items;
        }

        public override int NewIndex => this.index;

        /// <summary>
        /// Each read wraps the stored array in a new ReadOnlyArray rather than handing out the
        /// array field itself.
        /// </summary>
        public ReadOnlyArray<T> NewItems => new ReadOnlyArray<T>( this.items );

        protected internal override void Undo( ReplayContext context )
        {
            this.Advice.RemoveMany( this.index, this.items, this.GetNextAdviceIterator() );
            this.Collection.RaiseEvents();
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.InsertMany( this.index, this.items, this.GetNextAdviceIterator() );
            this.Collection.RaiseEvents();
        }

        public override OperationKind OperationKind { get { return OperationKind.InsertCollectionRange; } }
    }
}
