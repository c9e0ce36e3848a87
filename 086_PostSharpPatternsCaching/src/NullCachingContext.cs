/*
 * Caching context that records nothing: each AddDependency and AddDependencies overload ignores
 * its argument, Parent is null and Kind is None.
 */
using PostSharp.Patterns.Caching.Dependencies;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Caching;

/// <summary>
/// As a MarshalByRefObject, it is passed across application domain boundaries by reference, as a
/// proxy, rather than copied.
/// </summary>
[Serializable]
internal sealed class NullCachingContext : MarshalByRefObject, ICachingContext
{
    /// <inheritdoc />
    public ICachingContext Parent => (ICachingContext) null;

    /// <inheritdoc />
    public void AddDependencies(IEnumerable<string> dependencies)
    {
    }

    /// <inheritdoc />
    public void AddDependencies(IEnumerable<ICacheDependency> dependencies)
    {
    }

    /// <inheritdoc />
    public void AddDependency(string dependency)
    {
    }

    /// <inheritdoc />
    public void AddDependency(object dependency)
    {
    }

    /// <inheritdoc />
    public void AddDependency(ICacheDependency dependency)
    {
    }

    /// <inheritdoc />
    public CachingContextKind Kind => CachingContextKind.None;
}
