// Stands in for Enyim.Caching.MemcachedClient of the Enyim memcached client (not served on NuGet here), with the
// members that the memcached backend calls. It speaks memcached's text protocol over TCP to the server named in
// the application-configuration section (MemcachedClientSection.cs), and stores values serialized with the
// BinaryFormatter. Like the client it stands in for, it fails quietly when the server cannot be reached or
// answers with an error: Store returns false, Get returns null.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace Enyim.Caching
{
    /// <summary>
    /// A client of one memcached server.
    /// </summary>
    public sealed class MemcachedClient
    {
        private const string defaultSectionName = "enyim.com/memcached";
        private const int maxKeyLength = 250;

        // memcached reads an expiration time above 30 days as an absolute Unix time.
        private static readonly TimeSpan maxRelativeExpiration = TimeSpan.FromDays( 30 );
        private static readonly DateTime unixEpoch = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );

        private readonly string host;
        private readonly int port;
        private readonly object sync = new object();
        private TcpClient connection;
        private BufferedStream stream;

        /// <summary>
        /// Initializes a client from the section <c>enyim.com/memcached</c> of the application configuration.
        /// </summary>
        public MemcachedClient() : this( defaultSectionName )
        {
        }

        /// <summary>
        /// Initializes a client from a named section of the application configuration.
        /// </summary>
        public MemcachedClient( string sectionName )
        {
            var section = ConfigurationManager.GetSection( sectionName ) as MemcachedClientSection;
            if ( section == null || section.Servers.Count == 0 )
            {
                throw new ConfigurationErrorsException( $"The configuration section '{sectionName}' naming the memcached servers was not found." );
            }

            this.host = section.Servers[0].Address;
            this.port = section.Servers[0].Port;
        }

        /// <summary>
        /// Stores a value without expiration.
        /// </summary>
        public bool Store( StoreMode mode, string key, object value ) => this.Store( mode, key, value, 0 );

        /// <summary>
        /// Stores a value that expires at a given time.
        /// </summary>
        public bool Store( StoreMode mode, string key, object value, DateTime expiresAt )
            => this.Store( mode, key, value, ToUnixTime( expiresAt ) );

        /// <summary>
        /// Stores a value that expires after a given time.
        /// </summary>
        public bool Store( StoreMode mode, string key, object value, TimeSpan validFor )
        {
            if ( validFor > maxRelativeExpiration )
            {
                return this.Store( mode, key, value, DateTime.UtcNow + validFor );
            }

            // 0 means "never"; a time that is already over expires the item at once.
            long seconds = validFor <= TimeSpan.Zero ? -1 : (long) Math.Ceiling( validFor.TotalSeconds );
            return this.Store( mode, key, value, seconds );
        }

        /// <summary>
        /// Gets a value, or <c>null</c> if the key is not in the cache.
        /// </summary>
        public object Get( string key )
        {
            CheckKey( key );

            return this.Execute( "get " + key, reader =>
            {
                string line = ReadLine( reader );
                if ( line == "END" )
                {
                    return null;
                }

                // VALUE <key> <flags> <bytes>
                string[] header = line.Split( ' ' );
                if ( header.Length < 4 || header[0] != "VALUE" )
                {
                    throw new IOException( "memcached: " + line );
                }

                int length = int.Parse( header[3], CultureInfo.InvariantCulture );
                byte[] data = new byte[length];
                int read = 0;
                while ( read < length )
                {
                    int count = reader.Read( data, read, length - read );
                    if ( count <= 0 )
                    {
                        throw new EndOfStreamException();
                    }

                    read += count;
                }

                ReadLine( reader );
                if ( ReadLine( reader ) != "END" )
                {
                    throw new IOException( "memcached: a single value was expected." );
                }

                using ( var memory = new MemoryStream( data ) )
                {
                    return new BinaryFormatter().Deserialize( memory );
                }
            } );
        }

        /// <summary>
        /// Gets a value of a given type, or the default value of the type if the key is not in the cache.
        /// </summary>
        public T Get<T>( string key )
        {
            object value = this.Get( key );
            return value is T typed ? typed : default;
        }

        /// <summary>
        /// Removes a key; returns whether it was in the cache.
        /// </summary>
        public bool Remove( string key )
        {
            CheckKey( key );

            return this.Execute( "delete " + key, reader => ReadLine( reader ) == "DELETED" );
        }

        private bool Store( StoreMode mode, string key, object value, long expiration )
        {
            CheckKey( key );

            byte[] data;
            using ( var memory = new MemoryStream() )
            {
                new BinaryFormatter().Serialize( memory, value );
                data = memory.ToArray();
            }

            string command = string.Format( CultureInfo.InvariantCulture, "{0} {1} 0 {2} {3}",
                                            mode.ToString().ToLowerInvariant(), key, expiration, data.Length );

            return this.Execute( command, reader => ReadLine( reader ) == "STORED", data );
        }

        private static long ToUnixTime( DateTime time )
        {
            long seconds = (long) Math.Ceiling( ( time.ToUniversalTime() - unixEpoch ).TotalSeconds );

            // A time that is over expires the item at once (memcached reads small values as relative times).
            return seconds <= (long) ( DateTime.UtcNow - unixEpoch ).TotalSeconds ? -1 : seconds;
        }

        private static void CheckKey( string key )
        {
            if ( string.IsNullOrEmpty( key ) )
            {
                throw new ArgumentException( "A memcached key cannot be empty.", nameof(key) );
            }

            if ( Encoding.UTF8.GetByteCount( key ) > maxKeyLength )
            {
                throw new ArgumentException( $"A memcached key cannot be longer than {maxKeyLength} bytes.", nameof(key) );
            }

            foreach ( char c in key )
            {
                if ( c <= ' ' || c == 0x7f )
                {
                    throw new ArgumentException( "A memcached key cannot contain spaces or control characters.", nameof(key) );
                }
            }
        }

        // Sends one command (and its data block), reads the reply; on a network error or an error reply, drops the
        // connection and returns the default value of the result.
        private T Execute<T>( string command, Func<Stream, T> readReply, byte[] data = null )
        {
            lock ( this.sync )
            {
                try
                {
                    if ( this.connection == null )
                    {
                        this.connection = new TcpClient( this.host, this.port );
                        this.stream = new BufferedStream( this.connection.GetStream() );
                    }

                    byte[] line = Encoding.UTF8.GetBytes( command + "\r\n" );
                    this.stream.Write( line, 0, line.Length );
                    if ( data != null )
                    {
                        this.stream.Write( data, 0, data.Length );
                        this.stream.Write( new byte[] { (byte) '\r', (byte) '\n' }, 0, 2 );
                    }

                    this.stream.Flush();

                    return readReply( this.stream );
                }
                catch ( Exception e ) when ( e is IOException || e is SocketException )
                {
                    this.connection?.Close();
                    this.connection = null;
                    this.stream = null;

                    return default;
                }
            }
        }

        private static string ReadLine( Stream stream )
        {
            var line = new StringBuilder();
            while ( true )
            {
                int b = stream.ReadByte();
                if ( b < 0 )
                {
                    throw new EndOfStreamException();
                }

                if ( b == '\n' )
                {
                    break;
                }

                if ( b != '\r' )
                {
                    line.Append( (char) b );
                }
            }

            string text = line.ToString();
            if ( text == "ERROR" || text.StartsWith( "CLIENT_ERROR", StringComparison.Ordinal ) || text.StartsWith( "SERVER_ERROR", StringComparison.Ordinal ) )
            {
                throw new IOException( "memcached: " + text );
            }

            return text;
        }
    }
}
