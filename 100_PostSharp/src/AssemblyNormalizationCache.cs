/*
 * Caches normalized forms of assembly images on disk, keyed by a content hash, so that repeated
 * loads of an unchanged file can reuse an earlier normalization. GetNormalizedImage first resolves
 * the image's hash through a small per-path record that holds the file's last-write time and its
 * hash. It recomputes an MD5 of the in-memory image when that record is missing, unreadable or
 * stale. When the hash has changed, the entry for the former hash loses one reference and is
 * deleted when it reaches zero. The method then returns the cached normalized image, or calls the
 * supplied reload delegate to normalize the image and stores the result with a reference count of
 * one.
 */
using PostSharp;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Utilities;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Holds no state besides the cache root, so separate instances share the same on-disk data;
/// concurrent callers are coordinated by the locks taken in GetNormalizedImage.
/// </summary>
internal class AssemblyNormalizationCache
{
    private readonly string cacheDirectoryPath;

    public AssemblyNormalizationCache()
    {
        // The root is the shared cache directory plus ClrImageLoaderCache and a "v"-prefixed
        // number; changing that number points the code at a separate directory tree and ignores
        // every entry written under the old one.
        cacheDirectoryPath = Path.Combine(CommonDirectory.Cache, "ClrImageLoaderCache", "v" + 3.ToString());
    }

    /// <summary>
    /// originalImage must already hold the bytes of the file at originalImageFilePath, because the
    /// hash is computed over that memory and not over the file. On return cacheAssemblyFilePath
    /// names the content-addressed cache file for the current hash. newImage is the loaded cache
    /// file, the original image when the cache marks it as needing no change, or the delegate's
    /// result.
    /// </summary>
    public unsafe void GetNormalizedImage(
        string originalImageFilePath,
        LocalAllocFileImage originalImage,
        Func<LocalAllocFileImage, LocalAllocFileImage> reloadOriginalImage,
        out LocalAllocFileImage newImage,
        out string cacheAssemblyFilePath)
    {
        // Fails early because both the timestamp comparison and the per-path record need the file
        // on disk.
        if (!File.Exists(originalImageFilePath))
        {
            throw new AssertionFailedException("The original image file does not exist.");
        }

        string assemblyHashCacheDirectoryPath = Path.Combine(cacheDirectoryPath, "Hashes");
        string cachedAssembliesDirectoryPath = Path.Combine(cacheDirectoryPath, "Assemblies");

        // CreateDirectory does nothing when the directory exists, so these calls are cheap on
        // every invocation.
        Directory.CreateDirectory(assemblyHashCacheDirectoryPath);
        Directory.CreateDirectory(cachedAssembliesDirectoryPath);

        // Resolving to a full path means the same file reached through different relative paths
        // maps to the same record.
        originalImageFilePath = Path.GetFullPath(originalImageFilePath);

        CoreTrace.AssemblyNormalizer?.WriteLine("Looking for normalization of \"{0}\" in the cache.", originalImageFilePath);

        // The record name is derived from the path alone, so each distinct file location gets its
        // own .hash file, independent of its content.
        string identifierHash = HashHelper.GetStringHash(
            HashHelper.GetIdentifierString(originalImageFilePath));

        string hashCacheFilePath = Path.Combine(assemblyHashCacheDirectoryPath, identifierHash + ".hash");

        // hashCacheMissing means there is no usable record. hashCacheExpired means the record
        // exists but its timestamp differs, with the old hash kept in formerImageHash.
        // imageHashChanged triggers release of the former entry. imageHashUpdated means this call
        // takes a new reference on the current entry.
        bool hashCacheMissing = false;
        bool hashCacheExpired = false;
        bool imageHashChanged = false;
        bool imageHashUpdated = false;

        string originalImageHash = null;
        string formerImageHash = null;

        // --- Phase 1: read hash cache (outside lock) ---
        if (!File.Exists(hashCacheFilePath))
        {
            CoreTrace.AssemblyNormalizer?.WriteLine("Hash cache file \"{0}\" does not exist.", hashCacheFilePath);
            hashCacheMissing = true;
        }
        else
        {
            try
            {
                // The record has two lines: the source file's last-write time as an
                // invariant-culture file-time integer, then the hash string. Any read, index or
                // parse failure falls to the catch and is treated as a missing record.
                string[] lines = File.ReadAllLines(hashCacheFilePath);
                long fileTimeUtc = long.Parse(lines[0], CultureInfo.InvariantCulture);

                // Equality is exact to the 100-ns file-time tick, so any touch of the file expires
                // the record even without a content change; the hash comparison further down
                // decides whether the content really changed.
                if (fileTimeUtc == File.GetLastWriteTimeUtc(originalImageFilePath).ToFileTimeUtc())
                {
                    originalImageHash = lines[1];
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Hash cache file \"{0}\" is up-to-date. Image hash is \"{1}\".",
                        hashCacheFilePath, originalImageHash);
                }
                else
                {
                    formerImageHash = lines[1];
                    hashCacheExpired = true;
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Hash cache file \"{0}\" has expired. The former image hash is \"{1}\".",
                        hashCacheFilePath, formerImageHash);
                }
            }
            catch (Exception ex)
            {
                CoreTrace.AssemblyNormalizer?.WriteLine(
                    "Error reading from hash cache file \"{0}\". Encountered exception \"{1}\".",
                    hashCacheFilePath, ex.Message);
                hashCacheMissing = true;
            }
        }

        // --- Phase 2: compute hash if needed (inside lock) ---
        if (hashCacheMissing || hashCacheExpired)
        {
            // Serializes hash computation and record writing for this path; a wait of
            // TimeSpan.MaxValue does not time out. Another caller may have written the record
            // between the unlocked read above and this point.
            using (CoreSystemLock.Acquire(cacheDirectoryPath, TimeSpan.MaxValue, CancellationToken.None, hashCacheFilePath))
            {
                // Double-check under lock
                if (!hashCacheExpired && File.Exists(hashCacheFilePath))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(hashCacheFilePath);
                        long fileTimeUtc = long.Parse(lines[0], CultureInfo.InvariantCulture);

                        if (fileTimeUtc == File.GetLastWriteTimeUtc(originalImageFilePath).ToFileTimeUtc())
                        {
                            originalImageHash = lines[1];
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Hash cache file \"{0}\" is up-to-date. Image hash is \"{1}\".",
                                hashCacheFilePath, originalImageHash);
                        }
                        else
                        {
                            formerImageHash = lines[1];
                            hashCacheExpired = true;
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Hash cache file \"{0}\" has expired. The former image hash is \"{1}\".",
                                hashCacheFilePath, formerImageHash);
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Error reading from hash cache file \"{0}\". Encountered exception \"{1}\".",
                            hashCacheFilePath, ex.Message);
                        // Clearing the hash forces the recomputation below.
                        originalImageHash = null;
                    }
                }

                if (hashCacheExpired || originalImageHash == null)
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine("Computing hash for \"{0}\".", originalImageFilePath);

                    // Hashes the image bytes already in memory through a stream over BaseAddress
                    // and Size, so the file is not read a second time.
                    using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream(
                        (byte*)(void*)(IntPtr)originalImage.BaseAddress,
                        originalImage.Size))
                    {
                        using (MD5 md5 = MD5.Create())
                        {
                            byte[] hash = md5.ComputeHash(stream);
                            // For a file Foo.dll this gives "Foo." followed by the hex digest, so
                            // its cache files become Foo.<hex>.dll and Foo.<hex>.ref.
                            originalImageHash = Path.GetFileNameWithoutExtension(originalImageFilePath) + "." + HashHelper.FormatHex(hash);
                        }
                    }

                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Hash of \"{0}\" is \"{1}\".",
                        originalImageFilePath, originalImageHash);

                    // Up to four attempts with one-second pauses between them; the exception from
                    // the fourth failure propagates. The timestamp is re-read at write time, after
                    // hashing.
                    for (int retry = 0; retry <= 3; retry++)
                    {
                        try
                        {
                            File.WriteAllLines(hashCacheFilePath, new string[]
                            {
                                File.GetLastWriteTimeUtc(originalImageFilePath).ToFileTimeUtc()
                                    .ToString(CultureInfo.InvariantCulture),
                                originalImageHash
                            });
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Saved hash and timestamp of \"{0}\" into \"{1}\".",
                                originalImageFilePath, hashCacheFilePath);
                            break;
                        }
                        catch
                        {
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Failed to save hash and timestamp of \"{0}\" into \"{1}\". Retrying in 1000 ms.",
                                originalImageFilePath, hashCacheFilePath);
                            if (retry < 3)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            throw;
                        }
                    }
                }

                // An expired record whose content is unchanged leaves both flags false, so the
                // existing cache entry is reused without touching its reference count.
                if (hashCacheExpired)
                {
                    if (formerImageHash != originalImageHash)
                    {
                        imageHashChanged = true;
                        imageHashUpdated = true;
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Hash of \"{0}\" did change from \"{1}\" to \"{2}\".",
                            originalImageFilePath, formerImageHash, originalImageHash);
                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Hash of \"{0}\" did not change and still is \"{1}\".",
                            originalImageFilePath, originalImageHash);
                    }
                }
                else
                {
                    // Reached when the record had been missing: this call counts as a new user of
                    // the entry for originalImageHash, so the last phase adds a reference to it.
                    imageHashUpdated = true;
                }
            }
        }

        // --- Phase 3: release old cache entries (after hash resolution) ---
        if (imageHashChanged)
        {
            // The former hash's entry may be shared with any other path whose content had that
            // hash, so it is released by reference count and not deleted outright.
            string oldCachedFilePath = Path.Combine(
                cachedAssembliesDirectoryPath,
                formerImageHash + Path.GetExtension(originalImageFilePath));
            string oldReferenceCountFilePath = Path.Combine(
                cachedAssembliesDirectoryPath,
                formerImageHash + ".ref");

            using (CoreSystemLock.Acquire(cachedAssembliesDirectoryPath, TimeSpan.MaxValue, CancellationToken.None, oldCachedFilePath))
            {
                // The count is a four-byte Int32 in BitConverter's machine byte order. Example: a
                // count of 3 is written back as 2, while a count of 1 means this was the last
                // user, so the cached image and its .ref file are deleted.
                int oldRefCount = BitConverter.ToInt32(File.ReadAllBytes(oldReferenceCountFilePath), 0);
                if (oldRefCount == 1)
                {
                    // Uses the same four-attempt pattern as the record write; the .ref file is
                    // deleted only after the image deletion has succeeded.
                    for (int retry = 0; retry <= 3; retry++)
                    {
                        try
                        {
                            File.Delete(oldCachedFilePath);
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Deleted assembly cache file \"{0}\".", oldCachedFilePath);
                            break;
                        }
                        catch
                        {
                            CoreTrace.AssemblyNormalizer?.WriteLine(
                                "Failed to delete \"{0}\". Retrying in 1000 ms.",
                                oldCachedFilePath);
                            if (retry < 3)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            throw;
                        }
                    }
                    File.Delete(oldReferenceCountFilePath);
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Deleted assembly cache reference file \"{0}\".", oldReferenceCountFilePath);
                }
                else
                {
                    File.WriteAllBytes(oldReferenceCountFilePath, BitConverter.GetBytes(oldRefCount - 1));
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Lowered reference counter for \"{0}\" in \"{1}\".",
                        oldCachedFilePath, oldReferenceCountFilePath);
                }
            }
        }

        // --- Phase 4: look up the cached image, then normalize under lock if needed ---
        newImage = null;
        cacheAssemblyFilePath = Path.Combine(
            cachedAssembliesDirectoryPath,
            originalImageHash + Path.GetExtension(originalImageFilePath));
        string referenceCountFilePath = Path.Combine(
            cachedAssembliesDirectoryPath,
            originalImageHash + ".ref");

        // A current, unchanged hash first tries the cache without locking; a missing or unreadable
        // cache file falls through to the locked path.
        bool mustNormalize = false;
        if (!imageHashUpdated)
        {
            if (!File.Exists(cacheAssemblyFilePath))
            {
                CoreTrace.AssemblyNormalizer?.WriteLine(
                    "Assembly cache file \"{0}\" does not exist.", cacheAssemblyFilePath);
                mustNormalize = true;
            }
            else
            {
                try
                {
                    newImage = new LocalAllocFileImage(cacheAssemblyFilePath);
                    // A zero-length cache file is the marker that normalization leaves the image
                    // unchanged; the original image is returned, loaded from disk if the caller
                    // passed null.
                    if (newImage.Size == 0)
                    {
                        newImage = originalImage ?? new LocalAllocFileImage(originalImageFilePath);
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Successfully read assembly cache file \"{0}\". Assembly is not required to be normalized, returning the original image.",
                            cacheAssemblyFilePath);
                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Successfully read assembly cache file \"{0}\".", cacheAssemblyFilePath);
                    }
                }
                catch (Exception ex)
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Error reading from assembly cache file \"{0}\". Encountered exception \"{1}\".",
                        cacheAssemblyFilePath, ex.Message);
                    mustNormalize = true;
                }
            }
        }

        if (mustNormalize || imageHashUpdated)
        {
            // Unlike the other locks, this one waits at most two minutes.
            using (CoreSystemLock.Acquire(cachedAssembliesDirectoryPath, TimeSpan.FromMinutes(2.0), CancellationToken.None, cacheAssemblyFilePath))
            {
                // Re-checks under the lock because another caller may have created the entry
                // meanwhile. In that case the entry is only loaded, and its count rises only when
                // this call took a new reference.
                if (File.Exists(cacheAssemblyFilePath))
                {
                    newImage = new LocalAllocFileImage(cacheAssemblyFilePath);
                    if (newImage.Size == 0)
                    {
                        newImage = originalImage ?? new LocalAllocFileImage(originalImageFilePath);
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Successfuly read assembly cache file \"{0}\". Assembly is not required to be normalized, returning the original image \"{1}\".",
                            cacheAssemblyFilePath, originalImageFilePath);
                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Successfuly read assembly cache file \"{0}\".", cacheAssemblyFilePath);
                    }

                    if (imageHashUpdated)
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Increasing reference count for \"{0}\" in \"{1}\".",
                            cacheAssemblyFilePath, referenceCountFilePath);
                        int refCount = BitConverter.ToInt32(File.ReadAllBytes(referenceCountFilePath), 0);
                        File.WriteAllBytes(referenceCountFilePath, BitConverter.GetBytes(refCount + 1));
                    }
                }
                else
                {
                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Normalizing assembly \"{0}\".", originalImageFilePath);

                    // The delegate signals that no normalization is needed by returning the very
                    // instance it received, which the reference-equality test below detects.
                    newImage = reloadOriginalImage(originalImage);

                    if (newImage == originalImage)
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Assembly \"{0}\" does not need to be normalized, saving an empty cache record into {1}.",
                            originalImageFilePath, cacheAssemblyFilePath);
                        // Writes the empty marker so that later calls load it instead of running
                        // the delegate again.
                        File.WriteAllBytes(cacheAssemblyFilePath, Array.Empty<byte>());
                    }
                    else
                    {
                        CoreTrace.AssemblyNormalizer?.WriteLine(
                            "Saving \"{0}\" normalization into \"{1}\".",
                            originalImageFilePath, cacheAssemblyFilePath);
                        newImage.Save(cacheAssemblyFilePath);
                    }

                    CoreTrace.AssemblyNormalizer?.WriteLine(
                        "Writing initial reference count for \"{0}\" in \"{1}\".",
                        cacheAssemblyFilePath, referenceCountFilePath);

                    // A newly created entry starts at one reference, held by the caller that
                    // created it.
                    File.WriteAllBytes(referenceCountFilePath, BitConverter.GetBytes(1));
                }
            }
        }
    }
}
