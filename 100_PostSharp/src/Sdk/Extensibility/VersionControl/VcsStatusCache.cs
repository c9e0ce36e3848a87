/*
 * Stores, per repository, a text file listing the files found unmodified, and later checks whether
 * that result can be reused. CacheUnmodifiedRepository writes the list, and Load reads it back
 * together with the file's last write time. WereAllFilesCached tests that the requested files are
 * all listed, and AreAllCachedFilesUnmodified tests that none was written after the cache file.
 * The files live in one shared directory and are named from the repository kind and a hash of its
 * root. Most I/O failures become PS0234 warnings, lock exceptions are not reported, and ClearFor
 * lets its exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl
{
    internal sealed class VcsStatusCache
    {
        /// <summary>
        /// When true, Load rethrows read errors instead of warning and returning null.
        /// </summary>
        public static bool FailOnException;

        /// <summary>
        /// Runs once before first use; failing to create the directory is only a warning, and later
        /// reads and writes then fail inside their own handlers.
        /// </summary>
        static VcsStatusCache()
        {
            cacheDirectory = Path.Combine(CommonDirectory.Cache, "VcsStatusCache");

            try
            {
                Directory.CreateDirectory(cacheDirectory);
            }
            catch (Exception ex)
            {
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Warning,
                    "PS0234",
                    $"Cannot create VCS cache directory \"{cacheDirectory}\": {ex.Message}");
            }
        }

        private static readonly string cacheDirectory;
        /// <summary>
        /// Paths listed in the cache file; filled only by Load, so an instance made through the
        /// public constructor has it null.
        /// </summary>
        private HashSet<string> unmodifiedFiles;
        private readonly string filePath;
        /// <summary>
        /// Last write time of the cache file when Load read it; files written later than this count
        /// as modified.
        /// </summary>
        private DateTime? cacheTime;

        public VcsStatusCache( VcsRepository repository ) : this( GetFilePath( repository ) ) { }

        private VcsStatusCache( string filePath )
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Example: a git repository gives "git@", the hash of RootDirectory, then ".vcscache", so
        /// each kind and root has its own file.
        /// </summary>
        public static string GetFilePath( VcsRepository repository )
        {
            string hash = HashHelper.GetStringHash( repository.RootDirectory );

            string fileName = $"{repository.Name}@{hash}.vcscache";
            return Path.Combine( cacheDirectory, fileName );
        }

        /// <summary>
        /// Returns null when there is no cache file or it cannot be read; the timestamp is taken
        /// before the contents are read.
        /// </summary>
        public static VcsStatusCache Load( VcsRepository repository )
        {
            string filePath = GetFilePath( repository );

            if ( !File.Exists( filePath ) )
            {
                return null;
            }

            VcsStatusCache cache = new VcsStatusCache( filePath );

            try
            {
                cache.cacheTime = SystemServiceLocator.GetService<IFileSystemService>( true ).GetLastWriteTime( filePath );

                using ( StreamReader stream = new StreamReader( filePath ) )
                {
                    cache.unmodifiedFiles = new HashSet<string>();
                    string line;

                    while ( ( line = stream.ReadLine() ) != null )
                    {
                        cache.unmodifiedFiles.Add( line );
                    }
                }
            }
            catch ( Exception e )
            {
                if ( FailOnException )
                {
                    throw;
                }

                // Lock exceptions produce no warning but still give null.
                if ( !FileSystemHelper.IsLockException( e ) )
                {
                    CoreMessageSource.Instance.Write(
                       MessageLocation.Unknown,
                       SeverityType.Warning,
                       "PS0234",
                       $"Cannot read VCS cache file \"{filePath}\": {e.Message}" );
                }

                // Return null as the cache cannot be used due to the exception. Throwing the exception or not is not relevant for the rest of the logic.
                return null;
            }

            return cache;
        }

        /// <summary>
        /// Unlike Delete, exceptions from File.Delete propagate here; File.Delete does not throw
        /// for a file that does not exist.
        /// </summary>
        public static void ClearFor( VcsRepository repository )
        {
            string filePath = GetFilePath( repository );

            File.Delete( filePath );
        }

        /// <summary>
        /// Overwrites the file with repository.Files, one path per line; its write time then serves
        /// as cacheTime for the next Load.
        /// </summary>
        public static void CacheUnmodifiedRepository( VcsRepository repository )
        {
            string filePath = GetFilePath( repository );

            try
            {
                using ( StreamWriter stream = new StreamWriter( filePath ) )
                {
                    foreach ( var file in repository.Files )
                    {
                        stream.WriteLine( file );
                    }
                }
            }
            catch ( Exception e )
            {
                if ( !FileSystemHelper.IsLockException( e ) )
                {
                    CoreMessageSource.Instance.Write(
                        MessageLocation.Unknown,
                        SeverityType.Warning,
                        "PS0234",
                        $"Cannot save VCS cache file \"{filePath}\": {e.Message}" );
                }
            }
        }

        public void Delete()
        {
            try
            {
                File.Delete( filePath );
            }
            catch ( Exception e )
            {
                if ( !FileSystemHelper.IsLockException( e ) )
                {
                    CoreMessageSource.Instance.Write(
                        MessageLocation.Unknown,
                        SeverityType.Warning,
                        "PS0234",
                        $"Cannot delete VCS cache file \"{filePath}\": {e.Message}" );
                }
            }
        }

        /// <summary>
        /// Needs an instance from Load; an empty sequence gives true, and lookup uses the HashSet's
        /// default case-sensitive string equality.
        /// </summary>
        public bool WereAllFilesCached( IEnumerable<string> files )
        {
            foreach ( string path in files )
            {
                if ( !this.unmodifiedFiles.Contains( path ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A file written strictly later than cacheTime fails the check: with the cache written at
        /// 10:00, a file changed at 10:05 gives false, while equal times pass.
        /// </summary>
        public bool AreAllCachedFilesUnmodified()
        {
            foreach ( string path in this.unmodifiedFiles )
            {
                DateTime date = SystemServiceLocator.GetService<IFileSystemService>( true ).GetLastWriteTime( path );
                if ( date > this.cacheTime )
                {
                    return false;
                }
            }

            return true;
        }
    }
}
