/*
 * Serializable record of one cached entry: key, value, bucket and a dependency list, which stays
 * null when CacheHelper.CreateCacheItem is given none.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Caching.API.Dependencies;

namespace PostSharp.Patterns.Caching.API
{
    [Serializable]
    public class CacheItem
    {
        public string Key { get; set; }

        public object Value { get; set; }

        public IList<CacheItemDependency> Dependencies { get; set; }

        public string Bucket { get; set; }
    }
}
