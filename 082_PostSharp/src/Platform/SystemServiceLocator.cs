using System;
using System.Collections.Generic;

namespace PostSharp.Platform
{
    /// <summary>
    /// Provides access to core services, defined by <see cref="ISystemService"/> implementations.
    /// </summary>
    public static class SystemServiceLocator
    {
        /// <summary>
        /// Neither dictionary is locked. Registration and lookup are not safe to run concurrently.
        /// </summary>
        static Dictionary<Type,Object> services = new Dictionary<Type,object>();
        static readonly Dictionary<Type, Object> persistentServices = new Dictionary<Type, object>();

        /// <summary>
        /// Gets a service, or throws a <see cref="SystemServiceNotFoundException"/> if it has not been set, or returns <code>null</code> if <paramref name="required"/> is set to <c>false</c>.
        /// </summary>
        public static T GetService<T>(bool required = true) where T : class, ISystemService
        {
            if ( !services.TryGetValue( typeof( T ), out var service ) )
            {
                if ( required )
                {
                    throw new SystemServiceNotFoundException( typeof( T ) );
                }
                return null;
            }

            // Entries are keyed by typeof(T), so the cast matches the type they were registered
            // under.
            return (T) service;
        }

        /// <summary>
        /// Detects if service exists.
        /// </summary>
        public static bool TryGetService<T>( out T service ) where T : class, ISystemService
        {
            if ( services.TryGetValue( typeof( T ), out var serviceObject ) )
            {
                service = (T) serviceObject;
                return true;
            }

            service = null;
            return false;
        }

        /// <summary>
        /// Sets a service.
        /// </summary>
        /// <param name="persistent">If true, the service is kept by <see cref="Reset"/>. If the service was
        /// already set, the existing instance remains the active one.</param>
        public static void SetService<T>( T impl, bool persistent = false ) where T : class, ISystemService
        {
            if ( impl == null )
                throw new ArgumentNullException( nameof(impl) );

            if ( persistent )
            {
                // The persistent copy is always replaced. The active entry changes only if none
                // exists, so a service set earlier, even a non-persistent one, wins until Reset.
                persistentServices[typeof(T)] = impl;
                if ( !services.ContainsKey( typeof( T ) ) )
                    services[typeof(T)] = impl;
            }
            else
            {
                services[typeof(T)] = impl;
            }
        }
        /// <summary>
        /// Explicitly removes the provided service.
        /// </summary>
        public static void RemoveService<T>()
        {
            // Removing from both dictionaries means a later Reset will not bring the service back.
            persistentServices.Remove( typeof( T ) );
            services.Remove( typeof( T ) );
        }
        

        /// <summary>
        /// Resets the service locator to the base state - removes all non-persistent services.
        /// </summary>
        public static void Reset()
        {
            // Active services are replaced by a copy of the persistent ones, which drops every
            // non-persistent override.
            services = new Dictionary<Type, object>( persistentServices );
        }
    }


}
