using System.Collections;

namespace PostSharp.Patterns.Model
{
    internal interface IDynamicallyAdvisableCollection : IDynamicallyAdvisable, IQueryInterface, ICollection
    {
        /// <summary>
        /// Gets the item type of the collection.
        /// </summary>
        System.Type ItemType { get; }
    }
}
