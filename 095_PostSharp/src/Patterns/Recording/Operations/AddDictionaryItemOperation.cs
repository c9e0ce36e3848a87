/*
 * Records one key/value pair added to an AdvisableDictionary. Undo calls RemoveItem with the
 * recorded key and value, and Redo calls AddItem with them. Both go through the advice captured at
 * recording time and pass on the next iterator. Unlike the collection operations, neither step
 * calls RaiseEvents.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableDictionary{TKey,TValue}" />.
    /// </summary>
    public sealed class AddDictionaryItemOperation<TKey, TValue> : DictionaryOperation<TKey, TValue>
    {
        readonly TKey key;


        readonly TValue value;


        internal AddDictionaryItemOperation( AdvisableDictionary<TKey, TValue> dictionary,
                                             AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvice,
                                             TKey key, TValue value )
            : base( dictionary, nextAdvice )
        {
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// These overrides replace the base defaults, so readers of the operation see the added key
        /// and value. OldValue keeps its default.
        /// </summary>
        public override TKey Key => this.key;

        public override TValue NewValue => this.value;

        public override OperationKind OperationKind { get { return OperationKind.InsertDictionaryItem; } }

        protected internal override void Undo( ReplayContext context )
        {
            this.Advice.RemoveItem( this.key, this.value, this.GetNextAdviceIterator() );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.AddItem( this.key, this.value, this.GetNextAdviceIterator() );
        }
    }
}
