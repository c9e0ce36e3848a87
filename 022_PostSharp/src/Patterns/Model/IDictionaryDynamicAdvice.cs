/*
 * Dynamic advice for dictionary changes by key: add, set, remove, clear and a snapshot as
 * key-value pairs. Each call takes an AdviceEnumerator over further advices.
 */
using System.Collections.Generic;

using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IDictionaryDynamicAdvice<TKey, TValue> : ICollectionDynamicAdviceBase
    {
        void AddItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices );

        /// <summary>
        /// Carries the replaced value next to the new one for the same key.
        /// </summary>
        void SetItem( TKey key, TValue value, TValue oldValue,
                      AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices );

        void RemoveItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices );

        void ClearItems( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices );

        KeyValuePair<TKey, TValue>[] ToArray( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices );
    }
}
