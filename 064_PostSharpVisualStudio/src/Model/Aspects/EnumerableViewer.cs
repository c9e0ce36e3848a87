/*
 * Debugger proxy that copies a collection into an array so the debugger shows its items as one
 * Values list.
 */
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class EnumerableViewer<T>
    {
        private readonly T[] array;

        public EnumerableViewer( IEnumerable<T> collection )
        {
            this.array = new List<T>(collection).ToArray();
        }

        public T[] Values { get { return this.array; } }
    }
}
