/*
 * Records the clearing of an AdvisableDictionary together with the key/value pairs it held. Redo
 * clears it again through ClearItems. Undo re-adds each saved pair, in array order, through
 * AddItem. Both enter the advice chain at the advice captured when the clear was recorded.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="AdvisableDictionary{TKey,TValue}" />.
    /// </summary>
    public sealed class ClearDictionaryOperation<TKey, TValue> : DictionaryOperation<TKey, TValue>
    {
        private readonly KeyValuePair<TKey, TValue>[] oldKeyValuePairs;

        internal ClearDictionaryOperation( AdvisableDictionary<TKey, TValue> dictionary, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvice, KeyValuePair<TKey, TValue>[] oldKeyValuePairs )
            : base( dictionary, nextAdvice )
        {
            this.oldKeyValuePairs = oldKeyValuePairs;
        }


        /// <summary>
        /// The suppression covers the nested generic type in this public signature. Each read wraps
        /// the stored pairs in a new ReadOnlyArray.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures" )]
        public ReadOnlyArray<KeyValuePair<TKey, TValue>> OldEntries => new ReadOnlyArray<KeyValuePair<TKey, TValue>>( this.oldKeyValuePairs );

        public override OperationKind OperationKind { get { return OperationKind.ClearDictionary; } }

        protected internal override void Undo( ReplayContext context )
        {
            // A null snapshot leaves the dictionary untouched.
            if ( this.oldKeyValuePairs != null )
            {
                IDictionaryDynamicAdvice<TKey, TValue> self = this.Advice;
                // The iterator for the next advice is obtained once and shared by every AddItem
                // call in the loop.
                var next = this.GetNextAdviceIterator();

                for ( var i = 0; i < this.oldKeyValuePairs.Length; i++ )
                {
                    self.AddItem( this.oldKeyValuePairs[i].Key, this.oldKeyValuePairs[i].Value, next );
                }
            }
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Advice.ClearItems( this.GetNextAdviceIterator() );
        }
    }
}
