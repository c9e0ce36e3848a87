using System;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Exposes host services to the domain. This is client-visible
    /// distant object of <see cref="HostServiceContainer"/> itself
    /// containing wellknown MBRs.
    /// </summary>
    [Obfuscation( Exclude = true )]
    internal class HostServiceProvider : MarshalByRefObject
    {
        readonly RemotingAccessor<HostServiceContainer> container;
        static HostServiceProvider current;

        HostServiceProvider( HostServiceContainer container )
        {
            this.container = new RemotingAccessor<HostServiceContainer>( container );
        }

        /// <summary>
        /// Initialize the singleton exposed as a static property.
        /// </summary>
        [Obfuscation( Exclude = true )]
        internal static void Initialize( HostServiceContainer container )
        {
            HostServiceProvider.Current = new HostServiceProvider( container );
        }

        /// <summary>
        /// Gets the current <see cref="HostServiceProvider"/>.
        /// </summary>
        public static HostServiceProvider Current
        {
            [Obfuscation( Exclude = true )]
            get { return HostServiceProvider.current; }

            private set { HostServiceProvider.current = value; }
        }

        /// <summary>
        /// Gets an host service of a given type, or <c>null</c>
        /// if this service is not defined or not available.
        /// </summary>
        [Obfuscation( Exclude = true )]
        internal RemotingAccessor<T> GetService<T>()
            where T : MarshalByRefObject
        {
            T service = (T) this.container.Value.GetService( typeof(T) );

            if ( service == null )
                return null;
            else
                return new RemotingAccessor<T>( service );
        }
    }

}
