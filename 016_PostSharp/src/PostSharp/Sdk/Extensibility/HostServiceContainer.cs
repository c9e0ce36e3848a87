using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Root object to be exposed remotely to sandboxed engines, and from which
    /// avdanced remote services must be accessible. This class is exposed as
    /// a <see cref="MarshalByRefObject"/> and must stay well-known in order to
    /// keep default factory methods working.
    /// </summary>
    [Obfuscation( Exclude = true )]
    internal class HostServiceContainer : MarshalByRefObject
    {
        [Obfuscation( Exclude = true )]
        internal static void Initialize()
        {
            HostServiceContainer.Current = new HostServiceContainer();
        }

        static HostServiceContainer current;

        readonly Dictionary<Type, MarshalByRefObject> services = new Dictionary<Type, MarshalByRefObject>();

        HostServiceContainer()
        {
            this.AddService( LicenseManager.Current );
            this.AddService( new FileImageRegistry() );
        }

        /// <summary>
        /// Adds a well-known service to the container. This method must always called
        /// for types having a constructor with parameters.
        /// </summary>
        [Obfuscation( Exclude = true )]
        void AddService<T>( T service )
            where T : MarshalByRefObject
        {
            this.services.Add( typeof(T), service );
        }

        /// <summary>
        /// Gets the current instance of the <see cref="HostServiceContainer"/>.
        /// This method must be present remotely (wellknown MBR).
        /// </summary>
        public static HostServiceContainer Current
        {
            [Obfuscation( Exclude = true )]
            get { return HostServiceContainer.current; }

            private set { HostServiceContainer.current = value; }
        }


        /// <summary>
        /// Gets a service instance, or a <see langword="null"/> reference if the service
        /// is not available.
        /// </summary>
        internal object GetService( Type serviceType )
        {
            MarshalByRefObject service;
            this.services.TryGetValue( serviceType, out service );
            return service;
        }
    }
}
