using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// A lock shared by the processes of the user (the compiler writing per-usage data, the settings program reading
    /// it): an exclusively opened lock file named after the locked resource, in the temporary folder. Declared in no
    /// part; written from its callers (the per-usage data files, 034).
    /// </summary>
    public static class SettingsSystemLock
    {
        /// <summary>Waits up to <paramref name="timeout"/> for the lock of <paramref name="name"/> in <paramref name="directory"/>; dispose to release.</summary>
        public static IDisposable Acquire( string directory, TimeSpan timeout, CancellationToken cancellationToken, string name )
        {
            string lockDirectory = Path.Combine( Path.GetTempPath(), "PostSharp", "Locks" );
            Directory.CreateDirectory( lockDirectory );

            string path;
            using ( SHA256 sha = SHA256.Create() )
            {
                byte[] hash = sha.ComputeHash( Encoding.UTF8.GetBytes( Path.GetFullPath( Path.Combine( directory, name ) ).ToLowerInvariant() ) );
                path = Path.Combine( lockDirectory, BitConverter.ToString( hash, 0, 12 ).Replace( "-", "" ) + ".lock" );
            }

            DateTime deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;

            while ( true )
            {
                try
                {
                    return new FileStream( path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose );
                }
                catch ( IOException ) when ( DateTime.UtcNow < deadline )
                {
                    cancellationToken.WaitHandle.WaitOne( 50 );
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }
}

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>Bit counting for the licence-id sets of the per-usage data. Declared in no part; written beside its caller.</summary>
    internal static class BitSetHelper
    {
        public static int CountBits( int bits )
        {
            int count = 0;
            for ( uint v = (uint) bits; v != 0; v &= v - 1 )
            {
                count++;
            }

            return count;
        }
    }
}

namespace PostSharp.Platform.Utilities
{
    using System.Collections.Generic;

    /// <summary>
    /// Lets a dictionary entry be deconstructed (<c>foreach ( var (key, value) in dictionary )</c>), which .NET
    /// Framework's <see cref="KeyValuePair{TKey,TValue}"/> does not. Declared in no part; written from its caller (the
    /// per-usage data's writer).
    /// </summary>
    public static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>( this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value )
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
