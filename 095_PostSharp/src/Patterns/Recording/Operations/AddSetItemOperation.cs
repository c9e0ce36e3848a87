/*
 * Records one item added to an AdvisableHashSet. Undo removes that item and Redo adds it again,
 * each through the advice captured at recording time, with the following iterator handed on.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    public sealed class AddSetItemOperation<T> : HashSetOperation<T>
    {
        readonly T item;


        internal AddSetItemOperation( AdvisableHashSet<T> set, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvice, T item )
            : base( set, nextAdvice )
        {
            this.item = item;
        }

        public override T NewItem => this.item;

        protected internal override void Undo( ReplayContext context )
        {
            // A set change is identified by the item alone, so removal needs no index.
            this.Advice.RemoveItem( this.item, this.GetNextAdviceIterator() );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.AddItem( this.item, this.GetNextAdviceIterator() );
        }

        public override OperationKind OperationKind { get { return OperationKind.InsertSetItem; } }
    }
}
