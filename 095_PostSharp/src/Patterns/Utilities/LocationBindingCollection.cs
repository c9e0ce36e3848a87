/*
 * Holds location bindings keyed by the name of the member each one binds.
 */
namespace PostSharp.Patterns.Utilities
{
    using PostSharp.Aspects;
    using System.Collections.Concurrent;
    using System.Collections.ObjectModel;

    public class LocationBindingCollection : KeyedCollection<string, ILocationBinding>
    {
        /// <summary>
        /// Uses the field name when the location is a field and the property name otherwise. Adding
        /// two bindings with the same name throws, since KeyedCollection requires unique keys.
        /// </summary>
        protected override string GetKeyForItem(ILocationBinding item)
        {
            if (item.LocationInfo.FieldInfo != null)
            {
                return item.LocationInfo.FieldInfo.Name;
            }
            else
            {
                return item.LocationInfo.PropertyInfo.Name;
            }
        }
    }
}
