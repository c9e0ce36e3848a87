using System;
using System.Collections;

using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IDynamicallyAdvisableHashSet : IDynamicallyAdvisable, IQueryInterface, ICollection, IEnumerable
    {
        /// <summary>
        /// Gets the item type of the collection.
        /// </summary>
        Type ItemType { get; }
    }
}
