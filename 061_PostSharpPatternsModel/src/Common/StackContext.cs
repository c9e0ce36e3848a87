/*
 * Wraps a stack of objects with push, pop and peek, and enumerates from the most recently pushed
 * item downward, as Stack<T> does.
 */
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.Common
{
    internal class StackContext : IEnumerable<object>
    {
        public void PushOnStack(object o)
        {
            this.stackTrace.Push(o);
        }


        /// <summary>
        /// Discards the top item and reports whether the item now on top is the given object; the
        /// comparison is by reference because both operands are typed object.
        /// </summary>
        public bool Pop(object o)
        {
            this.stackTrace.Pop();
            return this.stackTrace.Peek() == o;
        }

        public object Peek()
        {
            return this.stackTrace.Peek();
        }

        public object Pop()
        {
            return this.stackTrace.Pop();
        }
        
        public int Count
        {
            get { return this.stackTrace.Count; }
        }

        public IEnumerator<object> GetEnumerator()
        {
            return this.stackTrace.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.stackTrace.GetEnumerator();
        }

        private Stack<object> stackTrace = new Stack<object>();
    }
}
