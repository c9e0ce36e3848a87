/*
 * Gets an enumerator for a non-generic sequence, falling back to an empty one when GetEnumerator
 * throws InvalidOperationException or a COM exception.
 */
using System;
using System.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    // some people seems to have a problem with GetEnumerator() - let's make a safe alternative
    internal static class EnumerableExtensions
    {
        public static IEnumerator GetEnumeratorSafe( [Required] this IEnumerable enumerable )
        {
            IEnumerator enumerator;

            try
            {
                enumerator = enumerable.GetEnumerator();
            }
            catch ( InvalidOperationException ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                // Both handled exceptions are logged as errors and give an empty enumerator, so a
                // caller's loop runs zero times; any other exception propagates.
                enumerator = new object[0].GetEnumerator();
            }
            catch ( System.Runtime.InteropServices.COMException ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                enumerator = new object[0].GetEnumerator();
            }

            return enumerator;
        }
    }
}
