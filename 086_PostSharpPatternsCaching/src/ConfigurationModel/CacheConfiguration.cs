/*
 * Process-wide holder of the active key builder, backend and invalidation broker; each is null
 * until assigned.
 */
using PostSharp.Patterns.Caching.API;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    public static class CacheConfiguration
    {
        /// <summary>
        /// Volatile, so a replacement written by one thread is seen by readers on other threads;
        /// ObjectDependency reads the key builder and InvalidationBroker reads the backend through
        /// these properties.
        /// </summary>
        private static volatile CacheKeyBuilder keyBuilder;
        private static volatile CacheBackend backend;
        private static volatile InvalidationBroker invalidationBroker;

        public static CacheKeyBuilder KeyBuilder
        {
            get { return keyBuilder; }
            set { keyBuilder = value; }
        }

        public static CacheBackend Backend
        {
            get { return backend; }
            set { backend = value; }
        }

        public static InvalidationBroker InvalidationBroker
        {
            get { return invalidationBroker; }
            set { invalidationBroker = value; }
        }
    }
}
