/*
 * Builds type adapters for immutable collections and dictionaries, each passing an item type and a
 * name to the shared base adapter and supplying only how items are enumerated.
 */
using System;
using System.Collections;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class ImmutableCollectionTypeAdapterFactory : TypeAdapterFactory
    {
        public override TypeAdapter CreateTypeAdapter(Type type)
        {
            return new Adapter(type);
        }

        private class Adapter : ImmutableCollectionBaseTypeAdapter
        {
            /// <summary>
            /// Generic argument 0 is the element type; a non-generic type yields an empty array and
            /// throws IndexOutOfRangeException.
            /// </summary>
            public Adapter(Type type)
                : base(type, type.GetGenericArguments()[0], "Item")
            {
            }

            protected override IEnumerable GetItems( object obj )
            {
                return (IEnumerable) obj;
            }
        }
    }

    internal sealed class ImmutableDictionaryTypeAdapterFactory : TypeAdapterFactory
    {
        public override TypeAdapter CreateTypeAdapter(Type type)
        {
            return new Adapter(type);
        }

        private class Adapter : ImmutableCollectionBaseTypeAdapter
        {
            /// <summary>
            /// Generic argument 1 is the value type, e.g. ImmutableDictionary&lt;string, int&gt;
            /// gives int.
            /// </summary>
            public Adapter(Type type)
                : base(type, type.GetGenericArguments()[1], "Value")
            {
            }

            protected override IEnumerable GetItems( object obj )
            {
                // Only values are enumerated and keys are skipped; obj must implement non-generic
                // IDictionary.
                return ((IDictionary) obj).Values;
            }
        }
    }
}
