/*
 * Caches one computed output for each input object, recomputing it when the input's version
 * changes.
 */
using System;
using System.Runtime.CompilerServices;

internal class WeakCache<TInput, TOutput> where TInput : class
{
    class Entry
    {
        public int Version;
        public TOutput Output;

    }

    /// <summary>
    /// The table does not keep its keys alive, so an entry goes away once its input is collected.
    /// </summary>
    readonly ConditionalWeakTable<TInput, Entry> cache = new ConditionalWeakTable<TInput, Entry>();

    public TOutput GetValue(TInput input, Func<TInput, TOutput> factory)
    {
        INumbered numbered = input as INumbered;

        // Inputs that do not implement INumbered are never cached; the factory runs on every call.
        if (numbered == null)
        {
            // Cannot track whether the value has changed.
            return factory(input);
        }
        Entry entry;

        if (cache.TryGetValue(input, out entry))
        {
            // The entry is updated in place, so the table keeps one entry per input.
            if (entry.Version != numbered.GetVersion())
            {
                entry.Version = numbered.GetVersion();
                entry.Output = factory(input);
            }
        }
        else
        {
            entry = new Entry { Version = numbered.GetVersion(), Output = factory(input) };
            cache.Add(input, entry);
        }

        return entry.Output;
    }
}
