/*
 * Holds a single settable string prefix, which is "invalidate" unless changed.
 */
namespace PostSharp.Patterns.Caching.Implementation
{
    public  class CacheInvalidatorOptions
    {
        public string Prefix { get; set; } = "invalidate";
    }
}
