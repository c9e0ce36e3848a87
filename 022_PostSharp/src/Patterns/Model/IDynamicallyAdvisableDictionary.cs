using System.Collections;

namespace PostSharp.Patterns.Model
{
    internal interface IDynamicallyAdvisableDictionary : IDynamicallyAdvisable, IQueryInterface, IDictionary
    {
        System.Type KeyType { get; }

        System.Type ValueType { get;  }
    }
}
