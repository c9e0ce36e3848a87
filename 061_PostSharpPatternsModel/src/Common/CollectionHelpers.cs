/*
 * Extension helpers that add to lists and dictionaries without duplicate-key exceptions, checking
 * presence before each Add.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.Common
{
    internal static class CollectionHelpers
    {
        /// <summary>
        /// Returns true only when the item was absent and got added; presence is judged by the
        /// list's own Contains.
        /// </summary>
        public static bool AddIfNew<T>( this IList<T> list, T item )
        {
            if ( !list.Contains( item ) )
            {
                list.Add( item );
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Groups values by key and creates the per-key list on first use; duplicate values under
        /// one key are all kept.
        /// </summary>
        public static void AddToListValue<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
        {
            List<TValue> collection;
            if (!dictionary.TryGetValue(key, out collection))
            {
                collection = new List<TValue>();
                dictionary.Add(key, collection);
            }
            collection.Add(value);
        }


        /// <summary>
        /// The factory runs only on a miss and its result is stored, so later calls with the same
        /// key return that same value.
        /// </summary>
        public static TValue GetOrCreate<TKey, TValue>(
            this Dictionary<TKey, TValue> dictionary,
            TKey key,
            Func<TValue> valueFactory)
        {
            TValue result;

            if (!dictionary.TryGetValue(key, out result))
            {
                result = valueFactory();
                dictionary.Add(key, result);
            }

            return result;
        }


        /// <summary>
        /// Replaces an existing entry by removing it and then adding, so unlike a plain Add it
        /// never throws for a key that is already present.
        /// </summary>
        public static void AddOrUpdate<TKey,TValue>(this Dictionary<TKey,TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
            }
            dictionary.Add(key, value);
        }
    }
}
