/*
 * Acts as the debugger display proxy for collections marked with DebuggerTypeProxy, copying the
 * enumerated items into an array that the debugger shows as Values.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.VisualStudio.Model.Aspects
{
    internal class EnumerableViewer<T>
    {
        private readonly T[] array;

        public EnumerableViewer( IEnumerable<T> collection )
        {
            this.array = new List<T>( collection ).ToArray();
        }

        public T[] Values => this.array;
    }
}
