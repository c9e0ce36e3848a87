using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Utilities
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// SingleOrDefault() throws exception if more than one element is found. This version returns null in that case.
        /// </summary>
        /// <typeparam name="T">Item type.</typeparam>
        /// <param name="enumerable">Enumerable.</param>
        /// <returns>Null or single element.</returns>
        public static T SingleOrDefaultNoThrow<T>(this IEnumerable<T> enumerable)
        {
            using (IEnumerator<T> enme = enumerable.GetEnumerator())
            {
                if (!enme.MoveNext())
                    return default(T);
                else
                {
                    T first = enme.Current;
                    if (enme.MoveNext())
                        return default(T);
                    else
                        return first;
                }
            }
        }

        /// <summary>
        /// SingleOrDefault() throws exception if more than one element is found. This version returns null in that case.
        /// </summary>
        /// <typeparam name="T">Item type.</typeparam>
        /// <param name="enumerable">Enumerable.</param>
        /// <returns>Null or single element.</returns>
        public static T SingleOrDefaultNoThrow<T>(this IEnumerable<T> enumerable, Func<T, bool> filter)
        {
            using (IEnumerator<T> enme = enumerable.GetEnumerator())
            {
                bool any;

                do
                {
                    any = enme.MoveNext();
                } while (any && !filter(enme.Current));

                
                if (!any)
                    return default(T);
                else
                {
                    T first = enme.Current;

                    do
                    {
                        any = enme.MoveNext();
                    } while (any && !filter(enme.Current));

                    if (any)
                        return default(T);
                    else
                        return first;
                }
            }
        }
    }
}
