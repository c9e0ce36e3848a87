/*
 * An advisable, non-generic IDictionary that also reports its key and value types at run time.
 */
using System.Collections;

using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IDynamicallyAdvisableDictionary : IDynamicallyAdvisable, IQueryInterface, IDictionary
    {
        System.Type KeyType { get; }

        System.Type ValueType { get;  }
    }
}
