/*
 * Holds per-context caches used while binding reflection objects. ReflectionBindingContextKey
 * identifies a context by binding options plus optional generic type and method argument arrays.
 * Its Equals and GetHashCode both compare those arrays through ReflectionTypeComparer rather than
 * by reference, keeping the two consistent for use as a dictionary key. ReflectionBindingContext
 * pairs such a key with its ReflectionBindingCache and a dictionary of lazily created objects.
 */
using System;
using System.Collections.Generic;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal class ReflectionBindingContext
    {
        public ReflectionBindingCache Manager { get; private set; }
        private ReflectionBindingContextKey contextKey;

        public Dictionary<object, object> Objects { get; private set; }

        public ReflectionBindingContext(ReflectionBindingContextKey contextKey,
            ReflectionBindingCache manager)
        {
            this.Manager = manager;
            this.contextKey = contextKey;
            this.Objects = new Dictionary<object, object>();
        }

        /// <summary>
        /// Returns the object stored under key, calling createObjectFunc only when the key is
        /// absent and storing its result, even null; later calls with the same key reuse it. The
        /// cast to T throws if an object of another type was stored under that key.
        /// </summary>
        public T GetObject<T>(object key, Func<T> createObjectFunc)
        {
            object value;
            if (!this.Objects.TryGetValue(key, out value))
            {
                value = createObjectFunc();
                this.Objects.Add(key, value);
            }
            return (T)value;
        }
    }

    internal struct ReflectionBindingContextKey : IEquatable<ReflectionBindingContextKey>
    {
        private readonly BindingOptions bindingOptions;
        private readonly Type[] genericTypeArguments;
        private readonly Type[] genericMethodArguments;

        public Type[] GenericTypeArguments
        {
            get
            {
                return genericTypeArguments;
            }
        }

        public Type[] GenericMethodArguments
        {
            get
            {
                return genericMethodArguments;
            }
        }

        public BindingOptions BindingOptions
        {
            get
            {
                return this.bindingOptions;
            }
        }

        /// <summary>
        /// Builds a key with no generic arguments; both arrays are null.
        /// </summary>
        public ReflectionBindingContextKey(BindingOptions bindingOptions)
        {
            this.bindingOptions = bindingOptions;
            this.genericMethodArguments = null;
            this.genericTypeArguments  = null;
        }

        public ReflectionBindingContextKey(BindingOptions bindingOptions, Type[] inputGenericTypeArguments, Type[] inputGenericMethodArguments)
        {
            this.bindingOptions = bindingOptions;
            this.genericTypeArguments = inputGenericTypeArguments;
            this.genericMethodArguments = inputGenericMethodArguments;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ReflectionBindingContextKey))
            {
                return false;
            }
            return this.Equals((ReflectionBindingContextKey)obj);
        }

        /// <summary>
        /// Options must be identical, and each pair of arrays must be equal under
        /// ReflectionTypeComparer.
        /// </summary>
        public bool Equals(ReflectionBindingContextKey other)
        {
            return other.bindingOptions == this.bindingOptions && 
                ReflectionTypeComparer.GetInstance().Equals(this.GenericTypeArguments, other.GenericTypeArguments) &&
                ReflectionTypeComparer.GetInstance().Equals(this.GenericMethodArguments, other.GenericMethodArguments);
        }

        /// <summary>
        /// Starts from the options' numeric value and folds in the comparer's hash of each array,
        /// so keys equal under Equals get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = (int)this.bindingOptions;
            HashCodeHelper.CombineHashCodes( ref hashCode, ReflectionTypeComparer.GetInstance().GetHashCode(this.GenericTypeArguments));
            HashCodeHelper.CombineHashCodes( ref hashCode, ReflectionTypeComparer.GetInstance().GetHashCode(this.GenericMethodArguments));
            return hashCode;
        }
    }
}
