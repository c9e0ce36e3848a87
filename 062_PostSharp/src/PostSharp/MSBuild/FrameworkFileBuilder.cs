/*
 * Writes a generated XML document to a content-addressed file under the build client's cache
 * directory and returns its path. The document is created at most once per closed generic type and
 * is kept in static fields together with its hash. Later calls only compute the path and check
 * whether the file exists. Because the file name is the prefix plus the hash, identical content
 * always maps to the same file. A system-wide lock keyed by the hash makes concurrent writers that
 * find the file missing take turns.
 */
using PostSharp.Platform.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.MSBuild
{
    internal abstract class FrameworkFileBuilder<T>
    {
        private readonly string prefix;
        private readonly IBuildClient buildClient;
        private static string cachedDocumentString;
        private static string cachedDocumentHash;
        protected abstract XDocument CreateDocument( CancellationToken cancellationToken );

        protected FrameworkFileBuilder( IBuildClient buildClient, string prefix )
        {
            this.buildClient = buildClient;
            this.prefix = prefix;
        }

        public string Build( CancellationToken cancellationToken )
        {
            if ( cachedDocumentString == null )
            {
                cancellationToken.ThrowIfCancellationRequested();

                cachedDocumentString = CreateDocument( cancellationToken ).ToString();
                cachedDocumentHash = cachedDocumentString.GetStringHash();
            }

            var directory = Path.Combine( this.buildClient.CacheDirectory, "FrameworkInfo" );
            Directory.CreateDirectory( directory );

            // For a prefix "fw" and hash H, the file is CacheDirectory/FrameworkInfo/fw-H.xml.
            var path = Path.Combine( directory, this.prefix + "-" + cachedDocumentHash + ".xml" );

            if ( !File.Exists( path ) )
            {
                // Acquire returns null on timeout or failure; a using block accepts null, so the
                // write then goes ahead without the lock.
                using ( SystemLock.Acquire(
                           this.buildClient.Logger,
                           this.buildClient.CacheDirectory,
                           TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ),
                           cancellationToken,
                           cachedDocumentHash ) )
                {
                    // Retry because we don't lock before checking.
                    cancellationToken.ThrowIfCancellationRequested();

                    if ( !File.Exists( path ) )
                    {
                        File.WriteAllText( path, cachedDocumentString );
                    }
                }
            }

            return path;
        }
    }
}
