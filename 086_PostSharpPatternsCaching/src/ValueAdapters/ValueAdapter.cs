using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Caching.ValueAdapters;

/// <summary>
/// Base class for adapters that translate a value of type <typeparamref name="T" /> to and from
/// the type actually stored in the cache store.
/// The most common use of a <see cref="T:PostSharp.Patterns.Caching.ValueAdapters.ValueAdapter`1" /> is to transparently
/// wrap multiple cache item instances into a container, such as a <see cref="T:System.Collections.Generic.List`1" />.
/// The decision on whether to assign a <see cref="T:PostSharp.Patterns.Caching.ValueAdapters.ValueAdapter`1" /> to a
/// particular cached item is the responsibility of a <see cref="T:PostSharp.Patterns.Caching.ValueAdapters.ValueAdapterFactory" />.
/// </summary>
/// <typeparam name="T">The type of the value being adapted.</typeparam>
public abstract class ValueAdapter<T> : IValueAdapter<T>, IValueAdapter
{
    /// <summary>
    /// Converts the value stored in the cache store to the representation of the value in
    /// the caching context.
    /// </summary>
    /// <param name="storedValue">The value stored in the cache store (its actual type depends on the
    /// implementation of the value adapter; exemples thereof include a list of items, for <see cref="T:System.Collections.Generic.IEnumerable`1" />
    /// the value).</param>
    /// <returns>A representation of the value as it appears from the perspective of the caller.</returns>
    public abstract T? GetExposedValue(object? storedValue);

    /// <summary>
    /// Converts a newly computed value in the caching context to the type actually stored in the cache store.
    /// </summary>
    /// <param name="value">A representation of the value as it appears from the perspective of the target method's caller.</param>
    /// <returns>The value stored in the cache store (its actual type depends on the
    /// implementation of the value adapter; expem,ples thereof include a list of items, for <see cref="T:System.Collections.Generic.IEnumerable`1" />
    /// the value).</returns>
    public abstract object? GetStoredValue(T? value);

    /// <inheritdoc />
    public virtual bool IsAsyncSupported => false;

    object? IValueAdapter.GetStoredValue(object? value) => this.GetStoredValue((T) value);

    Task<object?> IValueAdapter.GetStoredValueAsync(object? value, CancellationToken cancellationToken) => this.GetStoredValueAsync((T) value, cancellationToken);

    /// <inheritdoc />
    public virtual Task<object?> GetStoredValueAsync(
      T? value,
      CancellationToken cancellationToken)
    {
      return Task.FromResult<object>(this.GetStoredValue(value));
    }

    object? IValueAdapter.GetExposedValue(object? storedValue) => this.GetExposedValue(storedValue);
}
