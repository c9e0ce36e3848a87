// Stands in for Enyim.Caching.Configuration.MemcachedClientSection of the Enyim memcached client (not served on
// NuGet here): the application-configuration section that names the memcached server, e.g.
//   <section name="memcached" type="Enyim.Caching.Configuration.MemcachedClientSection, PostSharp.Patterns.Caching.Backends.Memcached" />
//   <memcached><servers><add address="..." port="..." /></servers></memcached>
// This client talks to the first server of the list.
using System.Configuration;

namespace Enyim.Caching.Configuration
{
    /// <summary>
    /// The configuration section of a <see cref="MemcachedClient"/>.
    /// </summary>
    public sealed class MemcachedClientSection : ConfigurationSection
    {
        /// <summary>
        /// Gets the servers.
        /// </summary>
        [ConfigurationProperty( "servers", IsRequired = true )]
        public ServerCollection Servers => (ServerCollection) this["servers"];
    }

    /// <summary>
    /// The <c>servers</c> element: one <c>add</c> element per server.
    /// </summary>
    public sealed class ServerCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() => new ServerElement();

        protected override object GetElementKey( ConfigurationElement element )
        {
            var server = (ServerElement) element;
            return server.Address + ":" + server.Port;
        }

        /// <summary>
        /// Gets the server at a given position.
        /// </summary>
        public ServerElement this[int index] => (ServerElement) this.BaseGet( index );
    }

    /// <summary>
    /// One server: its host name or address, and its port.
    /// </summary>
    public sealed class ServerElement : ConfigurationElement
    {
        /// <summary>
        /// Gets the host name or address.
        /// </summary>
        [ConfigurationProperty( "address", IsRequired = true )]
        public string Address => (string) this["address"];

        /// <summary>
        /// Gets the TCP port.
        /// </summary>
        [ConfigurationProperty( "port", IsRequired = true )]
        public int Port => (int) this["port"];
    }
}
