/*
 * Caches at most one object per type, keyed by the type argument. Get returns null when the type
 * is absent, and Set overwrites any earlier value. GetOrAdd and GetOrNew create and store a value
 * only on the first request for a given type.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    internal sealed class StateStore : IStateStore
    {
        private readonly Dictionary<Type, object> cache = new Dictionary<Type, object>();

        public T Get<T>() where T : class
        {
            object value;
            this.cache.TryGetValue( typeof(T), out value );
            return (T) value;
        }

        public void Set<T>( T value ) where T : class
        {
            this.cache[typeof(T)] = value;
        }

        public T GetOrAdd<T>( Func<T> getter )
        {
            object value;
            if ( !this.cache.TryGetValue( typeof(T), out value ) )
            {
                value = getter();
                // If the getter throws, nothing is stored, so a later call runs the getter again.
                this.cache.Add( typeof(T), value );
            }

            return (T) value;
        }

        public T GetOrNew<T>() where T : new()
        {
            object value;
            if ( !this.cache.TryGetValue( typeof(T), out value ) )
            {
                // Needs a public parameterless constructor; later calls for the same type return
                // this same instance.
                value = new T();
                this.cache.Add( typeof(T), value );
            }

            return (T) value;
        }
    }
}
