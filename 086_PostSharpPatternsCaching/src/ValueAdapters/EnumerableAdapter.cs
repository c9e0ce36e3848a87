/*
 * Value adapter that stores a List copy of an enumerable, enumerating the source once when
 * storing, and exposes that stored list cast back.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Caching.ValueAdapters;

internal sealed class EnumerableAdapter<T> : ValueAdapter<IEnumerable<T>>
{
    public override object? GetStoredValue(IEnumerable<T>? value)
    {
      if (value == null)
        return (object) null;
      return (object) new List<T>(value);
    }

    public override IEnumerable<T>? GetExposedValue(object? storedValue) => (IEnumerable<T>) storedValue;
}
