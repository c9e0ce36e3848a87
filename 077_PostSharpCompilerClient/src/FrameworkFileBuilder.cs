/*
 * Builds an XML description of the build environment once per derived class and saves it under the
 * program data directory, returning the file's path. Derived classes supply the document through
 * CreateDocument. Build caches the document's text and hash, names the file from the prefix and
 * that hash, and writes it under a global lock only if no file of that name exists yet.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.Compiler.Client
{
    internal abstract class FrameworkFileBuilder<T>
    {
        private class CachedInfo
        {
        }

        /// <summary>
        /// Static fields of a generic class are separate for each closed type, so each derived
        /// class that passes itself as T keeps its own cached text and hash.
        /// </summary>
        private static string cachedDocumentString;
        private readonly string prefix;
        private readonly BuildClient buildClient;
        private static string cachedDocumentHash;

        protected FrameworkFileBuilder( BuildClient buildClient, string prefix )
        {
            this.buildClient = buildClient;
            this.prefix = prefix;
        }

        public string Build( CancellationToken cancellationToken )
        {
            if ( cachedDocumentString == null )
            {
                cancellationToken.ThrowIfCancellationRequested();
                cachedDocumentString = this.CreateDocument( cancellationToken ).ToString();
                cachedDocumentHash = cachedDocumentString.GetStringHash();
            }

            var directory = Path.Combine( this.buildClient.ProgramDataDirectory, "FrameworkInfo" );
            Directory.CreateDirectory( directory );
            var filePath = Path.Combine( directory, $"{this.prefix}-{cachedDocumentHash}.xml" );

            if ( !File.Exists( filePath ) )
            {
                using ( var mutex = new MyGlobalLockHelper(
                    this.buildClient.Logger,
                    this.buildClient.ProgramDataDirectory )
                   .AcquireExclusiveAccess(
                        cancellationToken,
                        TimeSpan.FromMilliseconds( this.buildClient.MutexTimeout ),
                        cachedDocumentHash ) )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Checked again after taking the lock, because another process may have
                    // written the file while this one waited.
                    if ( !File.Exists( filePath ) )
                    {
                        File.WriteAllText( filePath, cachedDocumentString );
                    }
                }
            }

            return filePath;
        }

        protected abstract XDocument CreateDocument( CancellationToken cancellationToken );
    }
}
