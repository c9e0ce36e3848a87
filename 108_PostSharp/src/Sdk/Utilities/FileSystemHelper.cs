/*
 * Small file system helpers. One picks a shared data directory from environment variables. Two
 * walk up from a directory toward the root until a matching subdirectory or file pattern is found.
 * One decides whether an exception means a file was locked or inaccessible.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Provides method related to the file system, such as finding the parent directory of some file or directory.
    /// </summary>
    internal static class FileSystemHelper
    {
      
        public static string GetProgramDataDirectory()
        {
            // The first variable that is set wins, tried in the order PROGRAMDATA, LOCALAPPDATA,
            // TEMP, then a fixed fallback; a fixed subdirectory name is appended.
            return Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA") ??
                                Environment.GetEnvironmentVariable("LOCALAPPDATA") ??
                                Environment.GetEnvironmentVariable("TEMP") ??
                                "C:\\TEMP", "PostSharp");
        }

        public static string FindDirectoryInPredecessors(string searchedDirectoryPath, string directoryNameToFind)
        {
            while ( true )
            {
                string candidate = Path.Combine(searchedDirectoryPath, directoryNameToFind);
                if ( Directory.Exists( candidate ) )
                {
                    // Returns the ancestor that contains the named child, not the child's own
                    // path.
                    return searchedDirectoryPath;
                }
                else
                {
                    // Example: from "C:\a\b" looking for "packages" it checks C:\a\b\packages,
                    // C:\a\packages, then C:\packages. GetDirectoryName of the root returns null,
                    // which ends the search with null.
                    string parentDirectory = Path.GetDirectoryName( searchedDirectoryPath );
                    if ( parentDirectory == null )
                    {
                        return null;
                    }
                    else
                    {
                        searchedDirectoryPath = parentDirectory;
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Return <c>null</c> if the file was not found.
        /// </summary>
        public static string FindFileNamePatternInPredecessors(string searchedDirectoryPath, string fileNamePatternToFind)
        {
            while ( true )
            {
                // The pattern accepts the usual * and ? wildcards and matches files in this
                // directory only, not subdirectories.
                if ( Directory.EnumerateFiles( searchedDirectoryPath, fileNamePatternToFind ).Any() )
                    return searchedDirectoryPath;

                string parentDirectory = Path.GetDirectoryName( searchedDirectoryPath );
                if ( parentDirectory == null )
                    return null;
                
                searchedDirectoryPath = parentDirectory;
            }
        }

        public static bool IsLockException(Exception e)
        {
            bool isLockException = false;
            if ( e is UnauthorizedAccessException )
                isLockException = true;

            var io = e as System.IO.IOException;
            if ( io != null )
            {
                // HResult is read through reflection with both public and non-public binding, then
                // reinterpreted as unsigned so it can be compared with the hexadecimal literal
                // below.
                var hresult = (uint)(int)typeof (System.IO.IOException).GetProperty( "HResult", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public ).GetValue( io, null );
                // An IOException with any other code, and any exception type other than these two,
                // is not treated as a lock.
                if ( hresult == 0x80070020 )
                    isLockException = true;
            }
            return isLockException;
        }
    }
}
