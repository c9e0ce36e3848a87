/*
 * Value adapter that drains an enumerator into a List for storage and, on each read, returns a new
 * forward-only enumerator over that list, so every call has its own position.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Patterns.Caching.ValueAdapters;

internal sealed class EnumeratorAdapter<T> : ValueAdapter<IEnumerator<T>>
{
    public override object? GetStoredValue(IEnumerator<T>? value)
    {
      List<T> objList = new List<T>();
      // Runs the caller's enumerator to its end, leaving it exhausted.
      while (value.MoveNext())
        objList.Add(value.Current);
      return (object) objList;
    }

    public override IEnumerator<T>? GetExposedValue(object? storedValue) => (IEnumerator<T>) new EnumeratorAdapter<T>.Enumerator((List<T>) storedValue);

    private class Enumerator : IEnumerator<T>, IDisposable, IEnumerator
    {
      private readonly List<T> list;
      /// <summary>
      /// Starts before the first element, so Current throws until MoveNext returns true and again
      /// once it returns false.
      /// </summary>
      private int index = -1;

      public Enumerator(List<T> list) => this.list = list;

      public T Current
      {
        get
        {
          if (this.index < 0 || this.list.Count <= this.index)
            throw new InvalidOperationException();
          return this.list[this.index];
        }
      }

      object? IEnumerator.Current => (object?) this.Current;

      public void Dispose()
      {
      }

      public bool MoveNext()
      {
        ++this.index;
        return this.list.Count > this.index;
      }

      public void Reset() => throw new NotSupportedException("Cannot reset a cached enumerator.");
    }
}
