/*
 * Extension helpers that fill a WPF inline collection from a mixed list of strings and Inline
 * elements, and pick the sequence item with the largest key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Collections;

namespace PostSharp.Settings.Utilities
{
    internal static class Extensions
    {
        public static void Set(this InlineCollection collection, params object[] inlines)
        {
            // Clearing first makes Set replace the content; the array then goes unchanged to the
            // Add overload below.
            collection.Clear();
            collection.Add(inlines);
        }

        public static void Add(this InlineCollection collection, params object[] inlines)
        {
            // A null array adds nothing, so Set with null leaves the collection empty.
            if (inlines == null)
            {
                return;
            }

            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case string text:
                        collection.Add(text);
                        break;
                    case Inline inlineObject:
                        collection.Add(inlineObject);
                        break;
                    // Any other type, including a null element, throws, and the elements added
                    // before it stay in the collection.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public static TSource MaxByIfAny<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            var comparer = Comparer<TKey>.Default;

            // An empty source keeps these defaults, so the result is default(TSource).
            TSource maxObj = default;
            TKey maxKey = default;
            var firstIteration = true;
            foreach (var item in source)
            {
                if (firstIteration)
                {
                    maxObj = item;
                    maxKey = selector(maxObj);
                    firstIteration = false;
                }
                else
                {
                    var key = selector(item);
                    // Strict less-than keeps the earliest item on ties: keys 3, 5, 5 return the
                    // first item keyed 5.
                    if (comparer.Compare(maxKey, key) < 0)
                    {
                        maxObj = item;
                        maxKey = key;
                    }
                }
            }
            return maxObj;
        }
    }
}
