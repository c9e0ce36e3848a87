using System;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// Represents an item and its dependencies that have to be stored in a cache.
    /// </summary>
    [PostSharp.Serialization.ImportSerializer(typeof(ImmutableList<>), typeof(Serializers.ImmutableListPortableSerializer<>))]
    [PostSharp.Serialization.Serializer(typeof(CacheItem.Serializer))]
    public sealed class CacheItem : IEquatable<CacheItem>
    {
        internal CacheItem WithValue(object value)
        {
            var newItem = (CacheItem)this.MemberwiseClone();
            newItem.Value = value;
            return newItem;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItem"/> class.
        /// </summary>
        /// <param name="value">Value of the cache item.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="configuration">The configuration.</param>
        public CacheItem(object value, IImmutableList<string> dependencies = null, CacheItemConfiguration configuration = null)
        {
            this.Value = value;
            this.Dependencies = dependencies;
            this.Configuration = configuration;
        }

        /// <summary>
        /// Gets the value. Can be null.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Gets the dependencies. Might be null.
        /// </summary>
        public IImmutableList<string> Dependencies { get; private set; }

        /// <summary>
        /// Gets the object that can contain custom attributes that a cache backend might understand.
        /// </summary>
        public CacheItemConfiguration Configuration { get; private set; }

        /// <summary>
        /// Determines whether the object equals to another item. Items are equal if their values and their dependencies
        /// are equal.
        /// </summary>
        /// <param name="obj">Another object.</param>
        /// <returns>True if the current object is equal to the other object, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            var item = obj as CacheItem;
            if (item != null)
                return this.Equals(item);
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Compares two cache items.
        /// </summary>
        /// <param name="first">Item to compare.</param>
        /// <param name="second">Item to compare with.</param>
        /// <returns>Returns true if <paramref name="first"/> is equal to <paramref name="second"/>.</returns>
        public static bool operator ==(CacheItem first, CacheItem second)
        {
            if ((object)first == null)
                return (object)second == null;
            else
                return first.Equals(second);
        }

        /// <summary>
        /// Compares two cache items.
        /// </summary>
        /// <param name="first">Item to compare.</param>
        /// <param name="second">Item to compare with.</param>
        /// <returns>Returns true if <paramref name="first"/> is not equal to <paramref name="second"/>.</returns>
        public static bool operator !=(CacheItem first, CacheItem second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Determines whether the object is equal to another item. Items are equal if their values and their dependencies
        /// are equal.
        /// </summary>
        /// <param name="other">Another cache item.</param>
        /// <returns>True if the current object is equal to the other object.</returns>
        public bool Equals(CacheItem other)
        {
            if ((object)other == null)
                return false;

            if ((object)this == (object)other)
                return true;

            if (!object.Equals(this.Value, other.Value))
                return false;

            if (this.Dependencies != null)
            {
                if (other.Dependencies == null)
                    return false;

                if (other.Dependencies.Count != this.Dependencies.Count)
                    return false;

                for (int i = 0; i < this.Dependencies.Count; i++)
                {
                    if (!string.Equals(this.Dependencies[i], other.Dependencies[i], StringComparison.Ordinal))
                        return false;
                }
            }
            else
            {
                if (other.Dependencies != null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Gets hash code that corresponds to value and dependencies.
        /// </summary>
        /// <returns>Integer value hash code.</returns>
        public override int GetHashCode()
        {
            int hashCode = 47;
            hashCode = hashCode * 53 ^ (Value != null ? Value.GetHashCode() : 0);

            if (this.Dependencies != null)
            {
                foreach (var dependency in this.Dependencies)
                {
                    hashCode = hashCode * 53 ^ StringComparer.Ordinal.GetHashCode(dependency);
                }
            }

            return hashCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheItem"/> class for deserialization.
        /// </summary>
        /// <param name="context">The deserialization context.</param>
        protected CacheItem(PostSharp.Serialization.PortableFormatterConstructorContext context)
        {
        }

        /// <summary>
        /// Serializer for the <see cref="CacheItem"/> that properly reads property values even if they are readonly.
        /// </summary>
        public class Serializer : PostSharp.Serialization.ReferenceTypeSerializer
        {
            /// <inheritdoc />
            public override void SerializeObject(object obj, PostSharp.Serialization.IArgumentsWriter constructorArguments, PostSharp.Serialization.IArgumentsWriter initializationArguments)
            {
                var item = (CacheItem) obj;
                initializationArguments.SetValue("<Value>k__BackingField", item.Value, "PostSharp.Patterns.Caching.Implementation.CacheItem");
                initializationArguments.SetValue("<Dependencies>k__BackingField", item.Dependencies, "PostSharp.Patterns.Caching.Implementation.CacheItem");
                initializationArguments.SetValue("<Configuration>k__BackingField", item.Configuration, "PostSharp.Patterns.Caching.Implementation.CacheItem");
            }

            /// <inheritdoc />
            public override void DeserializeFields(object obj, PostSharp.Serialization.IArgumentsReader initializationArguments)
            {
                var item = (CacheItem)obj;
                item.Value = initializationArguments.GetValue<object>("<Value>k__BackingField", "PostSharp.Patterns.Caching.Implementation.CacheItem");
                item.Dependencies = initializationArguments.GetValue<IImmutableList<string>>("<Dependencies>k__BackingField", "PostSharp.Patterns.Caching.Implementation.CacheItem");
                item.Configuration = initializationArguments.GetValue<CacheItemConfiguration>("<Configuration>k__BackingField", "PostSharp.Patterns.Caching.Implementation.CacheItem");
            }

            /// <inheritdoc />
            public override object CreateInstance(Type type, PostSharp.Serialization.IArgumentsReader constructorArguments)
            {
                return new CacheItem(null);
            }
        }
    }
}
