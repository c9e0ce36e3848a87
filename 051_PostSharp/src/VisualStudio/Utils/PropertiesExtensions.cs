/*
 * Reads an item's value from a DTE Properties collection, returning null when the collection or
 * the item is null, and throwing when the index is null.
 */
using System;
using EnvDTE;

namespace PostSharp.VisualStudio.Utils
{
    static class PropertiesExtensions
    {
        public static object GetItem( this Properties properties, object index )
        {
            if (index == null) throw new ArgumentNullException("index");
            if (properties == null) return null;
            var property = properties.Item(index);
            if (property == null) return null;
            return property.Value;
        }
    }
}
