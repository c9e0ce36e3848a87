using System.Collections.Immutable;

namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// A value read from a <see cref="CachingBackend"/>, with the keys it depends on.
    /// </summary>
    public sealed class CacheValue
    {
        /// <summary>
        /// Initializes a <see cref="CacheValue"/>.
        /// </summary>
        public CacheValue( object value, IImmutableList<string> dependencies = null )
        {
            this.Value = value;
            this.Dependencies = dependencies;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Gets the keys the value depends on, or <c>null</c>.
        /// </summary>
        public IImmutableList<string> Dependencies { get; }
    }
}
