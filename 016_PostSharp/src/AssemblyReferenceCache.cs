/*
 * Keeps one CachedAssemblyReference per configuration string, creating it on the first request and
 * reusing it afterwards; keys compare ignoring case.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A <see cref="MarshalByRefObject"/> that caches <see cref="CachedAssemblyReference"/> instances by name.
/// </summary>
internal sealed class AssemblyReferenceCache: MarshalByRefObject
{
    private readonly Dictionary<string, CachedAssemblyReference> entryPool =
        new Dictionary<string, CachedAssemblyReference>(StringComparer.OrdinalIgnoreCase);

    public CachedAssemblyReference GetOrCreateEntry(string configuration)
    {
        // Lookup and insert happen under one lock, so concurrent callers asking for the same key
        // share a single entry.
        lock ((this.entryPool))
        {
            CachedAssemblyReference entry;
            if (this.entryPool.TryGetValue(configuration, out entry))
                return entry;

            entry = new CachedAssemblyReference( configuration);
            this.entryPool.Add(configuration, entry);

            return entry;
        }
    }
}
