/*
 * Treats two references as equal only when they point to the same object, and hashes with
 * RuntimeHelpers.GetHashCode, so any overrides of Equals and GetHashCode on T are ignored.
 * GetInstance returns one shared, stateless instance per T.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Collections
{
    public sealed class ObjectIdentityComparer<T> : IEqualityComparer<T> where T : class
    {
        private static readonly ObjectIdentityComparer<T> instance = new ObjectIdentityComparer<T>();

        public static ObjectIdentityComparer<T> GetInstance()
        {
            return instance;
        }

        public bool Equals(T x, T y)
        {
            return object.ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
