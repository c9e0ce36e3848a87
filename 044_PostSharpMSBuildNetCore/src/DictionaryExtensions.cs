/*
 * Returns the value stored under a key, or creates a new TValue with its parameterless
 * constructor, stores it and returns it, so callers can fill entries in place.
 */
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore
{
    internal static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            if (!dictionary.TryGetValue(key, out var result))
            {
                result = new TValue();
                dictionary.Add(key, result);
            }

            return result;
        }
    }
}
