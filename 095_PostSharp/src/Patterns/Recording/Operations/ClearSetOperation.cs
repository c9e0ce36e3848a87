/*
 * Records the clearing of an AdvisableHashSet together with the items it held. Redo clears the set
 * again, and Undo adds each saved item back one at a time. Only the items are kept, with no
 * positions, unlike the collection clear.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{

    /// <summary>
    /// Change semantic of <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    public sealed class ClearSetOperation<T> : HashSetOperation<T>
    {
        readonly T[] items;


        internal ClearSetOperation( AdvisableHashSet<T> set, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvice, T[] oldItems )
            : base( set, nextAdvice )
        {
            this.items = oldItems;
        }

        public ReadOnlyArray<T> OldItems => new ReadOnlyArray<T>( this.items );

        protected internal override void Undo( ReplayContext context )
        {
            // With a null snapshot, Undo does nothing.
            if ( this.items != null )
            {
                IHashSetDynamicAdvice<T> set = this.Advice;
                // Fetched once before the loop and reused for each AddItem.
                AdviceEnumerator<IHashSetDynamicAdvice<T>> enumerator = this.GetNextAdviceIterator();

                for ( var i = 0; i < this.items.Length; i++ )
                {
                    set.AddItem( this.items[(i)], enumerator );
                }
            }
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.ClearItems( this.GetNextAdviceIterator() );
        }

        public override OperationKind OperationKind { get { return OperationKind.ClearSet; } }
    }
}
