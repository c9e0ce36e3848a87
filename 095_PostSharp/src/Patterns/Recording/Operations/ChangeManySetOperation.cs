/*
 * Records a bulk change to an AdvisableHashSet as two item lists. Redo calls ChangeMany with
 * newItems then oldItems. Undo calls the same method with the two lists swapped, so going back is
 * the mirror of going forward. Both start at the advice captured when the change was recorded.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    public sealed class ChangeManySetOperation<T> : HashSetOperation<T>
    {
        readonly IList<T> newItems;
        readonly IList<T> oldItems;


        internal ChangeManySetOperation( AdvisableHashSet<T> set, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvice, IList<T> newItems, IList<T> oldItems )
            : base( set, nextAdvice )
        {
            this.newItems = newItems;
            this.oldItems = oldItems;
        }

        /// <summary>
        /// Either list may be null, and then null is passed to ReadOnlyArray. Otherwise the list is
        /// copied into a fresh array on every read.
        /// </summary>
        public ReadOnlyArray<T> NewItems => new ReadOnlyArray<T>( this.newItems != null ? this.newItems.ToArray() : null );

        public ReadOnlyArray<T> OldItems => new ReadOnlyArray<T>( this.oldItems != null ? this.oldItems.ToArray() : null );

        protected internal override void Undo( ReplayContext context )
        {
            this.Advice.ChangeMany( this.GetNextAdviceIterator(), this.oldItems, this.newItems );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.ChangeMany( this.GetNextAdviceIterator(), this.newItems, this.oldItems );
        }

        public override OperationKind OperationKind { get { return OperationKind.ChangeManySetItems; } }
    }
}
