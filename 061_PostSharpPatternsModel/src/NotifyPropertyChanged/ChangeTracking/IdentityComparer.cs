/*
 * Compares objects by reference and hashes them with the runtime identity hash, so any overridden
 * Equals and GetHashCode are ignored; the shared Instance is the only way to obtain one.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking {
    internal sealed class IdentityComparer<T> : IEqualityComparer<T> {
        public static readonly IdentityComparer<T> Instance = new IdentityComparer<T>();
        private IdentityComparer() {}

        public bool Equals(T x, T y) {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj) {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
