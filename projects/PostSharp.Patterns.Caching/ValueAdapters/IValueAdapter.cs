using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Caching.ValueAdapters
{
    /// <summary>
    /// Translates a value to and from the form stored in the cache.
    /// </summary>
    public interface IValueAdapter
    {
        /// <summary>
        /// Gets whether <see cref="GetStoredValueAsync"/> is supported.
        /// </summary>
        bool IsAsyncSupported { get; }

        /// <summary>
        /// Converts a computed value to the form stored in the cache.
        /// </summary>
        object GetStoredValue( object value );

        /// <summary>
        /// Converts a computed value to the form stored in the cache, asynchronously.
        /// </summary>
        Task<object> GetStoredValueAsync( object value, CancellationToken cancellationToken );

        /// <summary>
        /// Converts a stored value to the form the caller sees.
        /// </summary>
        object GetExposedValue( object storedValue );
    }

    /// <summary>
    /// An <see cref="IValueAdapter"/> of the values of type <typeparamref name="T"/>.
    /// </summary>
    public interface IValueAdapter<T> : IValueAdapter
    {
    }
}
