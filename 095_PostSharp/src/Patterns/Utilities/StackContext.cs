/*
 * A stack of objects with push, pop and peek, enumerated from top to bottom.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using PostSharp.Aspects;
    using System.Collections.Generic;

    [ExplicitCrossPackageInternal]
    class StackContext : IEnumerable<object>
    {
        private readonly Stack<object> stackTrace = new Stack<object>();

        public void PushOnStack(object o)
        {
            this.stackTrace.Push(o);
        }

        /// <summary>
        /// Removes the top item without checking it against o, then returns whether the new top is
        /// the same reference as o. Peek throws when the pop leaves the stack empty.
        /// </summary>
        public bool Pop( object o)
        {
            this.stackTrace.Pop();
            return this.stackTrace.Peek() == o;
        }

        public object Peek()
        {
            return stackTrace.Peek();
        }


        public object Pop()
        {
            return stackTrace.Pop();
        }

        
        public int Count => stackTrace.Count;
        public IEnumerator<object> GetEnumerator()
        {
            return this.stackTrace.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.stackTrace.GetEnumerator();
        }
    }
}
