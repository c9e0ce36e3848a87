/*
 * Base for a repository rooted at one directory that holds the set of files to check within it.
 * AreFilesUnmodified first consults a persisted status cache and skips the real check when that
 * cache covers every file and records them all as unmodified. Otherwise it calls the subclass's
 * AreFilesUnmodifiedImpl, caches an unmodified result, and deletes the cache when the result is
 * modified. IsPathValid lets subclasses check a path and build a message naming the repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.Extensibility.VersionControl
{
    internal abstract class VcsRepository
    {
        public readonly string RootDirectory;
        public readonly HashSet<string> Files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected VcsRepository(string rootDirectory)
        {
            RootDirectory = rootDirectory;
        }

        public abstract string Name { get; }
        
        public bool AreFilesUnmodified(out string errorDescription)
        {
            var cache = VcsStatusCache.Load(this);
            // All three must hold; one file that is not in the cache forces the full check.
            if (cache != null && cache.WereAllFilesCached(Files) && cache.AreAllCachedFilesUnmodified())
            {
                errorDescription = null;
                return true;
            }

            var areUnmodified = AreFilesUnmodifiedImpl(out errorDescription);

            if (areUnmodified)
                VcsStatusCache.CacheUnmodifiedRepository(this);
            else
                cache?.Delete();

            return areUnmodified;
        }

        protected abstract bool AreFilesUnmodifiedImpl(out string errorDescription);

        public void ClearCache() => VcsStatusCache.ClearFor(this);

        protected bool IsPathValid(string path, string pathDescription, out string errorDescription)
        {
            // For null or empty input the message quotes an empty path.
            if (string.IsNullOrEmpty(path))
            {
                errorDescription = string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" in {2} repository \"{3}\" is missing.", pathDescription, path, Name, RootDirectory);
                return false;
            }

            if (!PostSharp.Platform.Utilities.FileSystemHelper.IsPathValid(path, out var pathError))
            {
                errorDescription = string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" in {2} repository \"{3}\" is invalid: {4}", pathDescription, path, Name, RootDirectory, pathError);
                return false;
            }

            errorDescription = null;
            return true;
        }
    }
}
