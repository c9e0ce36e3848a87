/*
 * Locates PostSharp data and temp folders, searches upward through parent directories, and
 * classifies file-system exceptions and path text.
 */
using System;
using System.IO;
using System.Linq;
namespace PostSharp.Sdk.Utilities
{
    static class PathUtility
    {
        public static string GetProgramDataDirectory()
        {
            // Uses the first of PROGRAMDATA, LOCALAPPDATA and TEMP that is set, and the system
            // temp path only when none is, then appends "PostSharp".
            return Path.Combine( Environment.GetEnvironmentVariable( "PROGRAMDATA" ) ??
                                 Environment.GetEnvironmentVariable( "LOCALAPPDATA" ) ??
                                 Environment.GetEnvironmentVariable( "TEMP" ) ?? Path.GetTempPath(), "PostSharp" );
        }

        public static string GetTempDirectory()
        {
            return Path.Combine( Path.GetTempPath(), "PostSharp") ;
        }

        public static string FindDirectoryInPredecessors( string searchedDirectoryPath, string directoryNameToFind )
        {
            while ( true )
            {
                if ( Directory.Exists ( Path.Combine ( searchedDirectoryPath, directoryNameToFind) ) )
                {
                    return searchedDirectoryPath;
                }
                else
                {
                    // Path.GetDirectoryName returns null at a root, which ends the walk. Example:
                    // from C:\a\b looking for .git, it checks C:\a\b, C:\a and C:\ before
                    // returning null.
                    var parentDirectoryPath = Path.GetDirectoryName( searchedDirectoryPath );

                    if (parentDirectoryPath == null)
                    {
                        return null;
                    }

                    searchedDirectoryPath = parentDirectoryPath;
                }
            }
        }


        public static string FindFileNamePatternInPredecessors(string searchedDirectoryPath, string fileNamePatternToFind)
        {
            while (true)
            {
                // Directory.EnumerateFiles throws if the directory does not exist, so the search
                // must start from an existing path.
                if (Directory.EnumerateFiles(searchedDirectoryPath, fileNamePatternToFind).Any())
                {
                    return searchedDirectoryPath;
                }
                else
                {
                    var parentDirectoryPath = Path.GetDirectoryName(searchedDirectoryPath);

                    if (parentDirectoryPath == null)
                    {
                        return null;
                    }

                    searchedDirectoryPath = parentDirectoryPath;
                }
            }
        }

        public static bool IsLockException(Exception e)
        {
            var isLock = false;

            // exception thrown if lack accesses rights
            var unauthorizedAccessException = e as UnauthorizedAccessException;
            if (unauthorizedAccessException != null)
            {
                isLock = true;
            }

            // exception thrown if other process is using the requested file
            var ioException = e as IOException;
            // An IOException counts only when its HResult equals this specific code; other I/O
            // errors are not treated as lock errors.
            if ( ioException!=null && ioException.HResult == -2147024864)
            {
                isLock = true;
            }
            return isLock;
        }

        public static bool IsPathValid( string path, out string errorDescription )
        {
            try
            {
                // GetFullPath is called only for its exceptions on null or malformed text; it does
                // not check that the path exists.
                Path.GetFullPath( path );
            }
            catch (Exception ex)
            {
                errorDescription = ex.Message;
                return false;
            }

            errorDescription = null;
            return true;
        }
    }
}
