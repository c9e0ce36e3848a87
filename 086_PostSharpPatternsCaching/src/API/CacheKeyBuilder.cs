/*
 * Turns method calls and objects into string keys; ObjectDependency uses BuildObjectKey for
 * objects without ICacheDependency.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Patterns.Caching.API
{
    public abstract class CacheKeyBuilder
    {
        public abstract string BuildMethodKey( MethodInfo method, IEnumerable<Object> arguments, object instance = null );
        public abstract string BuildObjectKey( Object o );
    }
}
