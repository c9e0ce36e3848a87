/*
 * Empty serializable base for the entries of CacheItem.Dependencies.
 */
using System;

namespace PostSharp.Patterns.Caching.API.Dependencies
{
    [Serializable]
    public abstract class CacheItemDependency
    {
    }
}
