/*
 * Keeps one StackContext per thread, created on first use, and exposes push, pop and peek on it.
 * Peek returns null when the stack is empty; Pop has no such check.
 */
using System;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Recording
{
    static class StackTrace
    {
        /// <summary>
        /// ThreadStatic gives each thread its own field, starting as null, which is why the getter
        /// creates the context on demand.
        /// </summary>
        [ThreadStatic]
        private static StackContext stackTrace;

        private static StackContext StackContext
        {
            get { return stackTrace ?? ( stackTrace = new StackContext() ); }
        }

        public static void PushOnStack(object o)
        {
            StackContext.PushOnStack( o );
        }

        public static object PopFromStack()
        {
            return StackContext.Pop();
        }

        public static object StackPeek()
        {
            return StackContext.Count == 0 ? null : StackContext.Peek();
        }
    }
}
