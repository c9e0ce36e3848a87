using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching
{
    /// <summary>
    /// The entry of the newer caching engine: the backend that cached methods use unless a profile names another.
    /// Declared in no part but for its <c>Invalidation</c> helpers (086, a generated partial that is not built);
    /// written from its caller, the settings programs' services root (121), which sets an in-memory backend.
    /// </summary>
    public static partial class CachingServices
    {
        public static CachingBackend DefaultBackend { get; set; }
    }
}
