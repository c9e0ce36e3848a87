using System;
using System.Collections.Generic;

namespace PostSharp.Platform
{
    /// <summary>
    /// Factory of operating-system-specific <see cref="ISystemService"/> instances.
    /// </summary>
    public static class SystemServiceLocator
    {


        private static readonly Dictionary<Type, object> persistentServices = new Dictionary<Type, object>();
        private static Dictionary<Type, object> services = new Dictionary<Type, object>();


        /// <summary>
        /// Gets the instances of a given <see cref="ISystemService"/>.
        /// </summary>
        /// <param name="required">Indicates whether an exception should be thrown when no matching service instance can
        /// be found.</param>
        /// <returns>The <see cref="ISystemService"/> instance, or <c>null</c> if the service has not been found and it
        /// is not required.</returns>
        public static T GetService<T>(bool required = true) where T : class, ISystemService
        {
            if (!services.TryGetValue(typeof(T), out object? service))
            {
                if (required)
                {
                    throw new SystemServiceNotFoundException(typeof(T));
                }
                else
                {
                    return default!;
                }
            }

            return (T)service;
        }

        public static bool TryGetService<T>(out T service) where T : class, ISystemService
        {
            if (services.TryGetValue(typeof(T), out object? hiddenService))
            {
                service = (T)hiddenService;
                return true;
            }

            service = default!;
            return false;
        }

        /// <summary>
        /// Sets the instance of a given <see cref="ISystemService"/>.
        /// </summary>
        /// <param name="impl">The actual object that provides the <see cref="ISystemService"/>.</param>
        /// <param name="persistent">Indicates if the implementation of the service will be created persistent after reset.</param>
        public static void SetService<T>(T? impl, bool persistent = false) where T : class, ISystemService
        {
            if (impl is null)
            {
                throw new ArgumentNullException(nameof(impl));
            }

            if (persistent)
            {
                persistentServices[typeof(T)] = impl;

                if (!services.ContainsKey(typeof(T)))
                {
                    services[typeof(T)] = impl;
                }
            }
            else
            {
                services[typeof(T)] = impl;
            }
        }
        public static void RemoveService<T>()
        {
            persistentServices.Remove(typeof(T));
            services.Remove(typeof(T));
        }
        public static void Reset()
        {
            services = new Dictionary<Type, object>(persistentServices);
        }
    }
}
