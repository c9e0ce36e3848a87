/*
 * Defines a contract for objects that supply a string key identifying a cache dependency.
 */
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;

namespace PostSharp.Patterns.Caching.API.Dependencies
{
    public interface ICacheDependency
    {
        string GetCacheDependencyKey();
    }
}
