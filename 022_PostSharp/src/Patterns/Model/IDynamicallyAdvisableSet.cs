using System;
using System.Collections;

namespace PostSharp.Patterns.Model
{
    internal interface IDynamicallyAdvisableSet : IDynamicallyAdvisable, IQueryInterface, ICollection, IEnumerable
    {
        /// <summary>
        /// Gets the item type of the collection.
        /// </summary>
        Type ItemType { get; }
    }
}
