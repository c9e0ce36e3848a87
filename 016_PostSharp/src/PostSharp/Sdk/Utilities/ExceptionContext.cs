/*
 * Keeps one process-wide stack of context messages, newest first, which GetStack copies into a new
 * array and Clear empties.
 */
namespace PostSharp.Sdk.Utilities
{
    using System.Collections.Generic;

    public static class ExceptionContext
    {
        private static readonly LinkedList<string> stack = new LinkedList<string>();

        public static void Clear()
        {
            stack.Clear();
        }

        public static void Push( string format, params object[] arguments )
        {
            // With no arguments the format string is used as-is, so braces in it are not treated
            // as placeholders.
            string context = arguments == null || arguments.Length == 0 ? format : string.Format( format, arguments );
            // Adding at the front is what makes GetStack list the most recent context first.
            stack.AddFirst( context );
        }

        public static string[] GetStack()
        {
            var array = new string[ stack.Count ];
            stack.CopyTo( array, 0 );
            return array;
        }
    }
}
