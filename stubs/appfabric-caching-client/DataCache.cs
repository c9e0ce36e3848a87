// Stands in for Microsoft.ApplicationServer.Caching.DataCache of the Windows Server AppFabric caching client (not
// served), with the members the AppFabric backend calls: a named cache kept in this process, with regions, tags and
// time-outs. Objects are stored serialized (the BinaryFormatter), so a reader gets a copy as from the cluster; an
// object whose time-out is over is gone. A null region name means the cache's default region.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>
    /// A cache of the cluster.
    /// </summary>
    public sealed class DataCache
    {
        private sealed class Entry
        {
            public byte[] Data;
            public DateTime? ExpiresAt;
            public HashSet<DataCacheTag> Tags;

            public bool IsExpired => this.ExpiresAt.HasValue && DateTime.UtcNow >= this.ExpiresAt.Value;
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Entry> defaultRegion = new Dictionary<string, Entry>();
        private readonly Dictionary<string, Dictionary<string, Entry>> regions = new Dictionary<string, Dictionary<string, Entry>>();

        internal DataCache()
        {
        }

        /// <summary>
        /// Creates a region; returns <c>false</c> if it exists already.
        /// </summary>
        public bool CreateRegion( string region )
        {
            lock ( this.sync )
            {
                if ( this.regions.ContainsKey( region ) )
                {
                    return false;
                }

                this.regions.Add( region, new Dictionary<string, Entry>() );
                return true;
            }
        }

        /// <summary>
        /// Adds or replaces an object of the default region, without time-out.
        /// </summary>
        public void Put( string key, object value ) => this.Put( key, value, null, null, null );

        /// <summary>
        /// Adds or replaces an object of the default region, that is removed after <paramref name="timeout"/>.
        /// </summary>
        public void Put( string key, object value, TimeSpan timeout ) => this.Put( key, value, timeout, null, null );

        /// <summary>
        /// Adds or replaces an object with tags, without time-out.
        /// </summary>
        public void Put( string key, object value, IEnumerable<DataCacheTag> tags, string region )
            => this.Put( key, value, null, tags, region );

        /// <summary>
        /// Adds or replaces an object with tags, that is removed after <paramref name="timeout"/>.
        /// </summary>
        public void Put( string key, object value, TimeSpan timeout, IEnumerable<DataCacheTag> tags, string region )
            => this.Put( key, value, (TimeSpan?) timeout, tags, region );

        /// <summary>
        /// Gets an object of the default region, or <c>null</c>.
        /// </summary>
        public object Get( string key ) => this.Get( key, null );

        /// <summary>
        /// Gets an object of a region, or <c>null</c>.
        /// </summary>
        public object Get( string key, string region )
        {
            byte[] data;
            lock ( this.sync )
            {
                var entries = this.GetRegion( region );
                if ( !entries.TryGetValue( key, out Entry entry ) )
                {
                    return null;
                }

                if ( entry.IsExpired )
                {
                    entries.Remove( key );
                    return null;
                }

                data = entry.Data;
            }

            return Deserialize( data );
        }

        /// <summary>
        /// Removes an object of the default region; returns whether it was there.
        /// </summary>
        public bool Remove( string key ) => this.Remove( key, null );

        /// <summary>
        /// Removes an object; returns whether it was there.
        /// </summary>
        public bool Remove( string key, string region )
        {
            lock ( this.sync )
            {
                return this.GetRegion( region ).Remove( key );
            }
        }

        /// <summary>
        /// Gets the objects of a region that carry a tag.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsByTag( DataCacheTag tag, string region )
        {
            List<KeyValuePair<string, byte[]>> found;
            lock ( this.sync )
            {
                found = this.GetRegion( region )
                            .Where( e => !e.Value.IsExpired && e.Value.Tags.Contains( tag ) )
                            .Select( e => new KeyValuePair<string, byte[]>( e.Key, e.Value.Data ) )
                            .ToList();
            }

            return found.Select( e => new KeyValuePair<string, object>( e.Key, Deserialize( e.Value ) ) ).ToList();
        }

        private void Put( string key, object value, TimeSpan? timeout, IEnumerable<DataCacheTag> tags, string region )
        {
            byte[] data;
            using ( var memory = new MemoryStream() )
            {
                new BinaryFormatter().Serialize( memory, value );
                data = memory.ToArray();
            }

            var entry = new Entry
            {
                Data = data,
                ExpiresAt = timeout.HasValue ? DateTime.UtcNow + timeout.Value : (DateTime?) null,
                Tags = new HashSet<DataCacheTag>( tags ?? Enumerable.Empty<DataCacheTag>() )
            };

            lock ( this.sync )
            {
                this.GetRegion( region )[key] = entry;
            }
        }

        private Dictionary<string, Entry> GetRegion( string region )
        {
            if ( region == null )
            {
                return this.defaultRegion;
            }

            if ( !this.regions.TryGetValue( region, out var entries ) )
            {
                throw new InvalidOperationException( $"The region '{region}' does not exist." );
            }

            return entries;
        }

        private static object Deserialize( byte[] data )
        {
            using ( var memory = new MemoryStream( data ) )
            {
                return new BinaryFormatter().Deserialize( memory );
            }
        }
    }
}
