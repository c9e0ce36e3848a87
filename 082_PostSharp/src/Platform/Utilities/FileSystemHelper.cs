/*
 * Provides path helpers. These locate directories by walking up toward the root, classify
 * file-lock exceptions, and check whether a path can be resolved.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.Platform.Utilities
{
    internal static class FileSystemHelper
    {
        public static string GetToolsDirectory()
        {
            // Goes two levels up from the assembly file: for /pkg/tools/lib/X.dll the result is
            // /pkg/tools.
            string mainPackageDirectory = Path.GetDirectoryName(Path.GetDirectoryName(typeof(FileSystemHelper).Assembly.Location));
            return mainPackageDirectory;
        }

        /// <summary>
        /// Checks the start directory, then each parent up to the root, and returns null when the
        /// root also fails. Starting at /a/b/c while looking for x, the checks are /a/b/c/x,
        /// /a/b/x, then /a/x.
        /// </summary>
        public static string FindDirectoryInPredecessors(string searchedDirectoryPath, string directoryNameToFind)
        {
            while ( true )
            {
                if ( Directory.Exists(Path.Combine(searchedDirectoryPath, directoryNameToFind)) )
                {
                    return searchedDirectoryPath;
                }

                var predecessor = Path.GetDirectoryName(searchedDirectoryPath);
                if ( predecessor == null )
                {
                    break;
                }

                searchedDirectoryPath = predecessor;
            }

            return null;
        }

        public static string FindFileNamePatternInPredecessors(string searchedDirectoryPath, string fileNamePatternToFind)
        {
            while ( true )
            {
                // Uses file wildcard matching. Unlike the check above, it throws
                // DirectoryNotFoundException when a visited directory does not exist.
                if ( Directory.EnumerateFiles(searchedDirectoryPath, fileNamePatternToFind).Any() )
                {
                    return searchedDirectoryPath;
                }

                var predecessor = Path.GetDirectoryName(searchedDirectoryPath);
                if ( predecessor == null )
                {
                    break;
                }

                searchedDirectoryPath = predecessor;
            }

            return null;
        }

        public static bool IsLockException(Exception e)
        {
            bool isLockException = false;
            // Any access denial counts as a lock.
            if ( e is UnauthorizedAccessException )
            {
                isLockException = true;
            }
            else if ( e is IOException ioException )
            {
                // Reads HResult through reflection so that a non-public accessor is also found,
                // and matches it against the sharing-violation code.
                if ( (int) typeof(IOException).GetProperty("HResult", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(ioException, null) == -2147024864 /* ERROR_SHARING_VIOLATION */ )
                {
                    isLockException = true;
                }
            }

            return isLockException;
        }

        public static bool IsPathValid(string path, out string errorDescription)
        {
            try
            {
                // Any exception from resolution, such as for a null or empty path, becomes false
                // with its message.
                Path.GetFullPath(path);
            }
            catch ( Exception ex )
            {
                errorDescription = ex.Message;
                return false;
            }

            errorDescription = null;
            return true;
        }
    }
}
