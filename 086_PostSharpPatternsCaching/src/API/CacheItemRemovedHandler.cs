using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using System;

namespace PostSharp.Patterns.Caching.API
{
    /// <summary>
    /// Delegate invoked when a cached item is removed for any reason.
    /// </summary>
    /// <param name="args">Event arguments</param>
    public delegate void CacheItemRemovedHandler( CacheItemRemovedArguments args );
}
