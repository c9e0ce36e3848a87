using PostSharp.Patterns.Diagnostics;
using System;
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Services
{
    /// <summary>
    /// Extension point for high-level services.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Occurs when a service is registered.
        /// </summary>
        public static event EventHandler<ServiceRegisteredEventArgs> ServiceRegistered;

        /// <summary>
        /// Registers a service (discarding the existing instance, if any).
        /// </summary>
        /// <typeparam name="T">Type of the service.</typeparam>
        /// <param name="service">Service implementation.</param>
        public static void RegisterService<T>( T service )
        {
            if ( services.TryRemove( typeof(T), out var oldService ) )
            {
                (oldService as IDisposable)?.Dispose();
            }

            services[typeof(T)] = service;

            ServiceRegistered?.Invoke( null, new ServiceRegisteredEventArgs( typeof(T) ) );
        }

        /// <summary>
        /// Gets a service, if any.
        /// </summary>
        /// <typeparam name="T">Type of the service.</typeparam>
        public static T GetService<T>()
        {
            services.TryGetValue( typeof(T), out var service );

            return (T) service;
        }

        static ServiceLocator()
        {
            RegisterService<ILoggerFactory>( new NullLogger() );
        }
    }

    public sealed class ServiceRegisteredEventArgs : EventArgs
    {
        public Type ServiceType { get; }

        internal ServiceRegisteredEventArgs( Type type )
        {
            this.ServiceType = type;
        }
    }
}
