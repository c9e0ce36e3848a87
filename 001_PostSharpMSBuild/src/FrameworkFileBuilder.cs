/*
 * Writes an XML document built by a subclass into the build client's FrameworkInfo cache folder,
 * names the file by prefix and content hash, and returns its path. The document and its hash are
 * computed on the first Build call and kept in static fields. The file is created under a system
 * lock only if no file of that name exists yet.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.MSBuild
{
    internal abstract class FrameworkFileBuilder<T>
    {
        private readonly string prefix;
        private readonly IBuildClient buildClient;

        protected FrameworkFileBuilder(IBuildClient buildClient, string prefix)
        {
            this.buildClient = buildClient;
            this.prefix = prefix;
        }

        /// <summary>
        /// Static fields belong to each closed generic type, so all builders with the same T share
        /// the first document built, whatever their prefix.
        /// </summary>
        private static string? cachedDocumentString;
        private static string? cachedDocumentHash;

        public string Build(CancellationToken cancellationToken)
        {
            if (cachedDocumentString == null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                cachedDocumentString = this.CreateDocument(cancellationToken)
                    .ToString();
                cachedDocumentHash = HashHelper.GetStringHash(cachedDocumentString);
            }

            var frameworkInfoFolder = Path.Combine(this.buildClient.CacheDirectory, "FrameworkInfo");
            Directory.CreateDirectory(frameworkInfoFolder);

            var fileName = Path.Combine(frameworkInfoFolder, this.prefix + "-" + cachedDocumentHash + ".xml");
            if (!File.Exists(fileName))
            {
                using (SystemLock.Acquire(this.buildClient.Logger, this.buildClient.CacheDirectory,
                           TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken,
                           cachedDocumentHash))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Checked again under the lock because another process may have written the
                    // file between the first check and acquiring the lock.
                    if (!File.Exists(fileName))
                    {
                        File.WriteAllText(fileName, cachedDocumentString);
                    }
                }
            }

            return fileName;
        }

        protected abstract XDocument CreateDocument(CancellationToken cancellationToken);
    }
}
