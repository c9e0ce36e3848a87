/*
 * Keeps a map from service interface type to one implementation, plus a second map of persistent
 * registrations that Reset copies back in. Callers register with SetService and read with
 * GetService or TryGetService. Reset drops every non-persistent override and keeps the persistent
 * defaults.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Platform
{
    static class SystemServiceLocator
    {
        /// <summary>
        /// Not readonly because Reset replaces the whole dictionary with a fresh copy.
        /// </summary>
        private static Dictionary<Type, object> services = new Dictionary<Type, object>();

        private static readonly Dictionary<Type, object>
            persistentServices = new Dictionary<Type, object>();

        /// <summary>
        /// Lookup is by the exact type argument, so a service registered under one interface is not
        /// found under another. When required is set, a missing service throws
        /// SystemServiceNotFoundException; otherwise null is returned.
        /// </summary>
        public static T GetService<T>( bool required = true )
            where T : class, ISystemService
        {
            object service;

            if ( !services.TryGetValue( typeof (T), out service ) )
            {
                if ( required )
                    throw new SystemServiceNotFoundException( typeof (T) );

                return null;
            }

            return (T) service;
        }

        public static bool TryGetService<T>( out T service )
            where T : class, ISystemService
        {
            object serviceObject;
            if ( services.TryGetValue( typeof (T), out serviceObject ) )
            {
                service = (T) serviceObject;
                return true;
            }

            service = null;
            return false;
        }

        public static void SetService<T>( T impl, bool persistent = false )
            where T : class, ISystemService
        {
            if ( impl == null )
                throw new ArgumentNullException( nameof(impl) );

            // A persistent registration is always recorded as the default, but it only becomes
            // active when no service is registered for that type. A non-persistent one always
            // replaces the active entry and is lost at the next Reset.
            if ( persistent )
            {
                persistentServices[typeof (T)] = impl;
                if ( !services.ContainsKey( typeof (T) ) )
                    services[typeof (T)] = impl; // We don't want to set it unless there is none.
            }
            else
            {
                services[typeof (T)] = impl;
            }
        }

        /// <summary>
        /// Removes both the active entry and the persistent default, so a later Reset does not
        /// bring the service back.
        /// </summary>
        public static void RemoveService<T>()
        {
            persistentServices.Remove( typeof (T) );
            services.Remove( typeof (T) );
        }

        public static void Reset()
        {
            // We reset the list and copy all persistent items. Not using Clear() because it would clear references.
            services = new Dictionary<Type, object>( persistentServices );
        }
    }
}
