namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// Base of the invalidation brokers that carry dependency invalidations between processes (Redis pub/sub, a
    /// service bus topic). It is the broker of the cache configuration (<see cref="API.InvalidationBroker"/>):
    /// what the cache controller publishes goes out through <see cref="PublishDependencyInvalidation"/>, and what a
    /// transport receives is invalidated in the configured backend.
    /// </summary>
    public abstract class InvalidationBroker : API.InvalidationBroker
    {
        /// <summary>
        /// Sends the key of an invalidated dependency to the other processes.
        /// </summary>
        public abstract void PublishDependencyInvalidation( string key );

        /// <inheritdoc />
        public override void PublishInvalidatedObjectDependency( string key )
        {
            this.PublishDependencyInvalidation( key );
        }

        /// <summary>
        /// Called by the transport when the key of an invalidated dependency arrives.
        /// </summary>
        protected void OnDependencyInvalidationReceived( string key )
        {
            this.ProcessInvalidatedobjectDependency( key );
        }
    }
}
