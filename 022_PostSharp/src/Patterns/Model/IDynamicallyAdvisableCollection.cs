using System.Collections;

using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IDynamicallyAdvisableCollection : IDynamicallyAdvisable, IQueryInterface, ICollection
    {
        /// <summary>
        /// Gets the item type of the collection.
        /// </summary>
        System.Type ItemType { get; }
    }
}
