/*
 * Keeps an on-disk cache that maps an assembly file to a normalized copy, so normalization runs
 * once per distinct file content. A per-path hash record stores the file's last-write time and a
 * content hash. That content hash names a cached image and a reference-counter file, so identical
 * files at different paths share one entry. GetImage reads records without locking first and takes
 * locks only when a record is missing, stale or unreadable, re-checking the files once the lock is
 * held. When a file's content hash changes, its reference on the old entry is released, and the
 * entry is deleted if that was its last reference; the new entry is then reused with its count
 * raised, or created by calling the normalizer.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary;

/// <summary>
/// Caches normalized managed assemblies to reduce build time.
/// </summary>
internal class ClrImageLoaderCache
{
    /// <summary>
    /// Becomes the "v5" segment of the cache root, so changing it points every instance at a fresh,
    /// empty directory instead of reading records written by a different version.
    /// </summary>
    private const int algorithmVersion = 5;

    private const string rootDirectoryName = "ClrImageLoaderCache";
    private const string hashCacheSubdirectoryName = "Hashes";
    private const string assemblyCacheSubdirectoryName = "Assemblies";
    private const string hashCacheFileExtension = ".hash";
    private const string assemblyCacheReferenceFileExtension = ".ref";

    /// <summary>
    /// Resolved once in the constructor as Cache/ClrImageLoaderCache/v5 under the platform cache
    /// directory; all hash records, images and counters live below it.
    /// </summary>
    private readonly string cacheRoot;

    public ClrImageLoaderCache()
    {
        this.cacheRoot = Path.Combine(
            Platform.CommonDirectory.Cache,
            rootDirectoryName,
            "v" + algorithmVersion);
    }

    /// <summary>
    /// Returns the normalized image for originalImagePath through normalizedImage, and through
    /// assemblyCacheFile the path of the cache entry it came from. That entry may be an empty file,
    /// meaning the original image was returned as is. normalizeFunc is called only when no entry
    /// exists for the content hash.
    /// </summary>
    public unsafe void GetImage(
        string originalImagePath,
        LocalAllocFileImage originalImage,
        Func<LocalAllocFileImage, LocalAllocFileImage> normalizeFunc,
        out LocalAllocFileImage normalizedImage,
        out string assemblyCacheFile)
    {
        // Fails with an assertion error rather than a file-not-found error, because the timestamps
        // below are read from this path.
        if (!File.Exists(originalImagePath))
            throw new AssertionFailedException("The original image file does not exist.");

        string hashCacheDirectory = Path.Combine(this.cacheRoot, hashCacheSubdirectoryName);
        string assemblyCacheDirectory = Path.Combine(this.cacheRoot, assemblyCacheSubdirectoryName);

        Directory.CreateDirectory(hashCacheDirectory);
        Directory.CreateDirectory(assemblyCacheDirectory);
        
        // Normalizing to a full path makes every relative spelling of the same file map to one
        // hash record name.
        originalImagePath = Path.GetFullPath(originalImagePath);
        CoreTrace.AssemblyNormalizer?.WriteLine( "Looking for normalization of \"{0}\" in the cache.", originalImagePath );

        // The record file name is derived from the path, not the content, so each path has its own
        // timestamp and hash record.
        string hashOfImagePath =
            HashHelper.GetStringHash(HashHelper.GetIdentifierString(originalImagePath));

        string hashCacheFile = Path.Combine(hashCacheDirectory, hashOfImagePath + hashCacheFileExtension);

        // hashFileAbsent: no usable record; hashFileExpired: record exists but the timestamp
        // differs; normalizationChanged: the content hash moved, so the old entry's reference must
        // be released; readAssemblyCacheReferenceFile: this call must take a reference on the
        // current entry.
        bool hashFileAbsent = false;
        bool hashFileExpired = false;
        bool normalizationChanged = false;
        bool readAssemblyCacheReferenceFile = false;

        string? imageHash = null;
        string? formerImageHash = null;

        if (!File.Exists(hashCacheFile))
        {
            CoreTrace.AssemblyNormalizer?.WriteLine( "Hash cache file \"{0}\" does not exist.", hashCacheFile );
            hashFileAbsent = true;
        }
        else
        {
            try
            {
                string[] hashFileContent = File.ReadAllLines(hashCacheFile);
                // Line one holds the last-write time as a UTC file time and line two the content
                // hash; a missing line or a bad number throws and is handled as an absent record.
                long formerTimestamp = long.Parse(hashFileContent[0], CultureInfo.InvariantCulture);

                // Only an exact match of the stored file time counts as up to date, so any rewrite
                // of the file, even with identical bytes, forces the hash to be recomputed.
                if (formerTimestamp == File.GetLastWriteTimeUtc(originalImagePath).ToFileTimeUtc())
                {
                    imageHash = hashFileContent[1];
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Hash cache file \"{0}\" is up-to-date. Image hash is \"{1}\".", hashCacheFile, imageHash );
                }
                else
                {
                    formerImageHash = hashFileContent[1];
                    hashFileExpired = true;
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Hash cache file \"{0}\" has expired. The former image hash is \"{1}\".", hashCacheFile, formerImageHash );
                }
            }
            catch ( Exception e )
            {
                CoreTrace.AssemblyNormalizer?.WriteLine( "Error reading from hash cache file \"{0}\". Encountered exception \"{1}\".", hashCacheFile, e.Message );
                hashFileAbsent = true;
            }
        }

        if (hashFileAbsent || hashFileExpired)
        {
            // Re-checks the record inside a lock keyed on the hash record file, so only one
            // process recomputes and writes it while others wait and then reuse its result.
            using (CoreSystemLock.Acquire(this.cacheRoot, TimeSpan.MaxValue, CancellationToken.None, hashCacheFile))
            {
                // Only the absent case is re-read, since another process may have written the
                // record meanwhile; an expired record is recomputed directly.
                if (!hashFileExpired && File.Exists(hashCacheFile))
                {
                    try
                    {
                        string[] hashFileContent = File.ReadAllLines(hashCacheFile);
                        long formerTimestamp = long.Parse(hashFileContent[0], CultureInfo.InvariantCulture);

                        if (formerTimestamp == File.GetLastWriteTimeUtc(originalImagePath).ToFileTimeUtc())
                        {
                            imageHash = hashFileContent[1];
                            CoreTrace.AssemblyNormalizer?.WriteLine( "Hash cache file \"{0}\" is up-to-date. Image hash is \"{1}\".", hashCacheFile, imageHash );
                        }
                        else
                        {
                            formerImageHash = hashFileContent[1];
                            hashFileExpired = true;
                            CoreTrace.AssemblyNormalizer?.WriteLine( "Hash cache file \"{0}\" has expired. The former image hash is \"{1}\".", hashCacheFile, formerImageHash );
                        }
                    }
                    catch ( Exception e )
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Error reading from hash cache file \"{0}\". Encountered exception \"{1}\".", hashCacheFile, e.Message );
                        // Clearing the hash sends an unreadable record down the recompute path
                        // while hashFileExpired stays false, so it is still handled as absent.
                        imageHash = null;
                    }
                }

                if (hashFileExpired || imageHash == null)
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Computing hash for \"{0}\".", originalImagePath );

                    // Hashes the bytes already loaded in memory rather than re-reading the file,
                    // over exactly originalImage.Size bytes from its base address.
                    using (UnmanagedMemoryStream memoryStream = new((byte*) originalImage.BaseAddress, originalImage.Size))
                    using (HashAlgorithm hashAlgorithm = MD5.Create())
                    {

                        byte[] hashFragment = hashAlgorithm.ComputeHash(memoryStream);

                        // The hash doubles as a file name stem: for Foo.dll it is "Foo." followed
                        // by the hex digest, giving cache names such as Foo.<hex>.dll and
                        // Foo.<hex>.ref.
                        imageHash = Path.GetFileNameWithoutExtension(originalImagePath) + "." + HashHelper.FormatHex(hashFragment);
                    }
                    
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Hash of \"{0}\" is \"{1}\".", originalImagePath, imageHash );

                    // Up to four attempts: the first three failures each wait one second, and the
                    // fourth rethrows the exception to the caller.
                    for (int i = 0;; i++)
                    {
                        try
                        {
                            File.WriteAllLines(hashCacheFile,
                                               new[]
                                               {
                                                   File.GetLastWriteTimeUtc(originalImagePath).ToFileTimeUtc().ToString(CultureInfo.InvariantCulture),
                                                   imageHash
                                               });

                            CoreTrace.AssemblyNormalizer?.WriteLine( "Saved hash and timestamp of \"{0}\" into \"{1}\".", originalImagePath, hashCacheFile );
                            break;
                        }
                        catch
                        {
                            CoreTrace.AssemblyNormalizer?.WriteLine( "Failed to save hash and timestamp of \"{0}\" into \"{1}\". Retrying in 1000 ms.", originalImagePath, hashCacheFile );

                            if (i < 3)
                            {
                                System.Threading.Thread.Sleep(1000);

                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
               
            }

            if (hashFileExpired )
            {
                // Equal hashes mean only the timestamp moved; the record is refreshed but the
                // entry and its reference count stay as they were.
                if (formerImageHash != imageHash)
                {
                    normalizationChanged = true;
                    readAssemblyCacheReferenceFile = true;
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Hash of \"{0}\" did change from \"{1}\" to \"{2}\".", originalImagePath, formerImageHash, imageHash );
                }
                else
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Hash of \"{0}\" did not change and still is \"{1}\".", originalImagePath, imageHash );
                }
            }
            else
            {
                // A newly created record means this path has never counted toward any entry, so it
                // takes a reference below.
                readAssemblyCacheReferenceFile = true;
            }
        }

       
        if (normalizationChanged)
        {
            // Builds the old entry's file names from formerImageHash with the original's
            // extension, mirroring the names built for the current hash further down.
            var assemblyCacheFileToDelete = Path.Combine(assemblyCacheDirectory, formerImageHash + Path.GetExtension(originalImagePath));
            var assemblyCacheReferenceFile = Path.Combine(assemblyCacheDirectory, formerImageHash + assemblyCacheReferenceFileExtension);

            using (CoreSystemLock.Acquire(assemblyCacheDirectory, TimeSpan.MaxValue, CancellationToken.None, assemblyCacheFileToDelete))
            {
                // The counter file holds a single Int32 in BitConverter byte order; a value of 1
                // means this path was the last one using the old entry.
                int former = BitConverter.ToInt32(File.ReadAllBytes(assemblyCacheReferenceFile), 0);

                if (former == 1)
                {
                    // Uses the same four-attempt, one-second retry pattern as the record write;
                    // the counter file is removed only after the image itself has been deleted.
                    for (int i = 0;; i++)
                    {
                        try
                        {
                            File.Delete(assemblyCacheFileToDelete);
                            CoreTrace.AssemblyNormalizer?.WriteLine( "Deleted assembly cache file \"{0}\".", assemblyCacheFileToDelete );
                            break;
                        }
                        catch
                        {
                            CoreTrace.AssemblyNormalizer?.WriteLine( "Failed to delete \"{0}\". Retrying in 1000 ms.", assemblyCacheFileToDelete );

                            if (i < 3)
                            {
                                System.Threading.Thread.Sleep(1000);

                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    

                    File.Delete(assemblyCacheReferenceFile);
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Deleted assembly cache reference file \"{0}\".", assemblyCacheReferenceFile );
                }
                else
                {
                    // Other paths still share the old image, so only the count drops, for example
                    // from 3 to 2.
                    File.WriteAllBytes(assemblyCacheReferenceFile, BitConverter.GetBytes(former - 1));
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Lowered reference counter for \"{0}\" in \"{1}\".", assemblyCacheFileToDelete, assemblyCacheReferenceFile );
                }
            }
        }

        // We are now ready to process the file in the cache.

        normalizedImage = null;
        assemblyCacheFile = Path.Combine(assemblyCacheDirectory, imageHash + Path.GetExtension(originalImagePath));
        string assemblyCacheReferenceFile2 = Path.Combine(assemblyCacheDirectory, imageHash + assemblyCacheReferenceFileExtension);

        bool cacheFileAbsent = false;

        // The lock-free fast path is taken only when no reference needs adding, that is when the
        // record was up to date or the hash was unchanged.
        if (!readAssemblyCacheReferenceFile)
        {

            if (!File.Exists(assemblyCacheFile))
            {
                CoreTrace.AssemblyNormalizer?.WriteLine( "Assembly cache file \"{0}\" does not exist.", assemblyCacheFile );

                cacheFileAbsent = true;
            }
            else
            {
                try
                {
                    normalizedImage = new LocalAllocFileImage(assemblyCacheFile);
                    // A zero-length entry is the marker for an assembly that needed no
                    // normalization; the original image is returned, and loaded from disk if none
                    // was passed in.
                    if (normalizedImage.Size == 0)
                    {
                        normalizedImage = originalImage ?? new LocalAllocFileImage(originalImagePath);
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Successfully read assembly cache file \"{0}\". Assembly is not required to be normalized, returning the original image.", assemblyCacheFile );

                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Successfully read assembly cache file \"{0}\".", assemblyCacheFile );
                    }
                } catch ( Exception e )
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Error reading from assembly cache file \"{0}\". Encountered exception \"{1}\".", assemblyCacheFile, e.Message );
                    // A read failure is handled like a missing entry and falls through to the
                    // locked path, which reloads or rebuilds it.
                    cacheFileAbsent = true;
                }
            }
        }
            

        if (cacheFileAbsent || readAssemblyCacheReferenceFile)
        {
            // Unlike the hash lock, this one uses a two-minute timeout. It is keyed on the entry's
            // file so that concurrent builds of the same content wait for a single normalization.
            using (CoreSystemLock.Acquire(assemblyCacheDirectory, TimeSpan.FromMinutes(2), CancellationToken.None, assemblyCacheFile))
            {
                // The entry may already exist because another path with identical content created
                // it, or another process did so before the lock was obtained.
                if (File.Exists(assemblyCacheFile))
                {
                    normalizedImage = new LocalAllocFileImage(assemblyCacheFile);

                    if (normalizedImage.Size == 0)
                    {
                        normalizedImage = originalImage ?? new LocalAllocFileImage(originalImagePath);
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Successfuly read assembly cache file \"{0}\". Assembly is not required to be normalized, returning the original image \"{1}\".", assemblyCacheFile, originalImagePath );

                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Successfuly read assembly cache file \"{0}\".", assemblyCacheFile );
                    }

                    // Raises the shared count, for example from 1 to 2, so the entry survives
                    // until every path referring to it has moved to a different hash.
                    if (readAssemblyCacheReferenceFile)
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Increasing reference count for \"{0}\" in \"{1}\".", assemblyCacheFile, assemblyCacheReferenceFile2 );
                        var referenceCount = BitConverter.ToInt32(File.ReadAllBytes(assemblyCacheReferenceFile2), 0);
                        File.WriteAllBytes(assemblyCacheReferenceFile2, BitConverter.GetBytes(referenceCount+1));
                    }
                    
                }
                else
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine( "Normalizing assembly \"{0}\".", originalImagePath );
                    normalizedImage = normalizeFunc( originalImage );

                    // A reference-equal result signals that normalization was not needed; an empty
                    // file is stored so later lookups return the original without calling
                    // normalizeFunc again.
                    if (normalizedImage == originalImage)
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Assembly \"{0}\" does not need to be normalized, saving an empty cache record into {1}.", originalImagePath, assemblyCacheFile );
                        File.WriteAllBytes(assemblyCacheFile, Array.Empty<byte>());
                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine( "Saving \"{0}\" normalization into \"{1}\".", originalImagePath, assemblyCacheFile );
                        normalizedImage.Save(assemblyCacheFile);
                    }

                    CoreTrace.AssemblyNormalizer?.WriteLine( "Writing initial reference count for \"{0}\" in \"{1}\".", assemblyCacheFile, assemblyCacheReferenceFile2 );
                    // A newly created entry starts with a count of one, for the path that created
                    // it, replacing any counter file left under that name.
                    File.WriteAllBytes(assemblyCacheReferenceFile2, BitConverter.GetBytes(1));

                }
                
            }
        }
        
    }
}
