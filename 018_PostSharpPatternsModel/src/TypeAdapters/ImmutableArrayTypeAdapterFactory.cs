/*
 * Builds adapters for a generic collection type whose items are typed by its first generic
 * argument. The adapter treats the type's default instance as empty and enumerates any other value
 * directly.
 */
using System;
using System.Collections;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    sealed class ImmutableArrayTypeAdapterFactory : TypeAdapterFactory
    {
        private class Adapter : ImmutableCollectionBaseTypeAdapter
        {
            private readonly object defaultInstance;

            public Adapter( Type type ) 
                : base(type, type.GetGenericArguments()[0])
            {
                // Built once per adapter. For a value type this is the zero-initialized value, and
                // GetItems compares against it instead of enumerating it.
                this.defaultInstance = Activator.CreateInstance( type );
            }

            protected override IEnumerable GetItems( object obj )
            {
                if ( obj.Equals( this.defaultInstance ) )
                {
                    return empty;
                }
                else
                {
                    return (IEnumerable)obj;
                }
            }
        }

        public override TypeAdapter CreateTypeAdapter(Type type)
        {
            return new Adapter( type );
        }

        static readonly object[] empty = ArrayHelper.Empty<object>();
    }
}
