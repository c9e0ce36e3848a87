/*
 * Gets an enumerator from a non-generic sequence. When GetEnumerator throws
 * InvalidOperationException or COMException, it traces the error and returns an enumerator over an
 * empty array, so the caller's loop runs zero times.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings;


namespace PostSharp.VisualStudio.Utils
{
    internal static class EnumerableExtensions
    {
        public static IEnumerator GetEnumeratorSafe([Required] this IEnumerable enumerable)
        {
            IEnumerator enumerator;
            try
            {
                enumerator = enumerable.GetEnumerator();
            }
            catch (System.InvalidOperationException ex)
            {
                TraceUtility.TraceError(ex.ToString());
                // Exception types other than these two are not caught and still propagate.
                enumerator = new object[0].GetEnumerator();
            }
            catch (COMException ex)
            {
                TraceUtility.TraceError(ex.ToString());
                enumerator = new object[0].GetEnumerator();
            }

            return enumerator;
        }
    }
}
