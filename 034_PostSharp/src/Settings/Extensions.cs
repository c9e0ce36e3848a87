/*
 * Extension helpers that fill a WPF inline collection from a mix of strings and Inline objects,
 * and that pick the element with the largest key from a sequence.
 */
using System;
using System.Windows.Documents;

namespace PostSharp.Settings
{
    internal static class Extensions
    {
        /// <summary>
        /// Clears the collection and adds all specified objects.
        /// </summary>
        public static void Set(this InlineCollection collection, params object[] inlines)
        {
            // Clearing first makes Set replace the existing content, and the whole array is passed
            // on to Add.
            collection.Clear();
            collection.Add(inlines);
        }

        /// <summary>
        /// Adds all specified object to the collection.
        /// </summary>
        public static void Add(this InlineCollection collection, params object[] inlines)
        {
            // A null array adds nothing, but null elements inside it are not skipped.
            if (inlines == null)
                return;

            foreach (object value in inlines)
            {
                string s;
                Inline inline;

                if ((s = value as string) != null)
                {
                    collection.Add(s);
                }
                else if ((inline = value as Inline) != null)
                {
                    collection.Add(inline);
                }
                else
                {
                    // Any element that is neither a string nor an Inline, including null, ends the
                    // loop with this exception, and elements added before it stay in the
                    // collection.
                    throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Returns the first element with the greatest key, or default(TSource) when the sequence
        /// is empty. The selector runs once per element, and keys are compared with the default
        /// comparer.
        /// </summary>
        public static TSource MaxByIfAny<TSource, TKey>(this System.Collections.Generic.IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            System.Collections.Generic.Comparer<TKey> comparer = System.Collections.Generic.Comparer<TKey>.Default;
            TSource max = default(TSource);
            TKey maxValue = default(TKey);
            bool first = true;

            foreach (TSource value in source)
            {
                if (first)
                {
                    max = value;
                    maxValue = selector(max);
                    first = false;
                }
                else
                {
                    TKey key = selector(value);
                    // The strict comparison keeps the earlier element on ties, so keys 3, 5, 5
                    // select the first 5.
                    if (comparer.Compare(maxValue, key) < 0)
                    {
                        max = value;
                        maxValue = key;
                    }
                }
            }

            return max;
        }
    }
}
