/*
 * Keeps one instance per type, created on the first request through the type's public
 * parameterless constructor and returned for every later request with the same type.
 */
using PostSharp.Patterns.Threading.Primitives;
using System;
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Model
{
    [ExplicitCrossPackageInternal]
    static class SingletonManager
    {
        private static readonly PortableConcurrentDictionary<Type, object> instances = new PortableConcurrentDictionary<Type, object>();

        public static object GetInstance(Type type)
        {
            return instances.GetOrAdd(type, t => Activator.CreateInstance(type));
        }
    }
}
