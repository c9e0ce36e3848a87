/*
 * Static file system helpers: a data directory found through environment fallbacks, a temp
 * directory, upward searches for a folder or a file pattern, a check that classifies lock-like
 * exceptions, and path validation.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Environment = System.Environment;

namespace PostSharp.Sdk.Utilities
{
    internal static class FileSystemHelper
    {
        /// <summary>
        /// Falls back from PROGRAMDATA to LOCALAPPDATA, then TEMP, then a fixed C:\TEMP, and
        /// appends a PostSharp subfolder to the first one found.
        /// </summary>
        public static string GetProgramDataDirectory() => Path.Combine(
            Environment.GetEnvironmentVariable( "PROGRAMDATA" ) ??
            Environment.GetEnvironmentVariable( "LOCALAPPDATA" ) ??
            Environment.GetEnvironmentVariable( "TEMP" ) ?? @"C:\TEMP", "PostSharp" );

        public static string GetTempDirectory() => Path.Combine( Path.GetTempPath(), "PostSharp" );

        /// <summary>
        /// Returns the start directory or its nearest ancestor that contains the named
        /// subdirectory. From C:\a\b looking for "x", it checks C:\a\b\x, then C:\a\x, then C:\x,
        /// and returns null once GetDirectoryName yields null at the root.
        /// </summary>
        public static string FindDirectoryInPredecessors( string searchedDirectoryPath, string directoryNameToFind )
        {
            while( true )
            {
                if( Directory.Exists( Path.Combine( searchedDirectoryPath, directoryNameToFind ) ) )
                {
                    return searchedDirectoryPath;
                }
                else
                {
                    var parent = Path.GetDirectoryName( searchedDirectoryPath );

                    if( parent == null )
                    {
                        return null;
                    }

                    searchedDirectoryPath = parent;
                }
            }
        }

        public static string FindFileNamePatternInPredecessors( string searchedDirectoryPath, string fileNamePatternToFind )
        {
            while( true )
            {
                // Same upward walk, matching any file that fits the wildcard pattern directly in
                // each directory; the start directory must exist, or EnumerateFiles throws.
                if( Directory.EnumerateFiles( searchedDirectoryPath, fileNamePatternToFind ).Any() )
                {
                    return searchedDirectoryPath;
                }
                else
                {
                    var parent = Path.GetDirectoryName( searchedDirectoryPath );

                    if( parent == null )
                    {
                        return null;
                    }

                    searchedDirectoryPath = parent;
                }
            }
        }

        /// <summary>
        /// Every UnauthorizedAccessException counts as a lock; an IOException counts only when its
        /// HResult, read through reflection that includes non-public members, equals one specific
        /// code.
        /// </summary>
        public static bool IsLockException( Exception e )
        {
            var result = false;

            if( e is UnauthorizedAccessException )
            {
                result = true;
            }
            else if( e is IOException ioException )
            {
                var hr = (int) typeof( IOException ).GetProperty(
                    "HResult",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )
                    .GetValue( ioException, null );

                if( hr == unchecked((int)0x80070020) )
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Any exception from GetFullPath marks the path invalid, and its message becomes
        /// errorDescription; on success errorDescription is null.
        /// </summary>
        public static bool IsPathValid( string path, out string errorDescription )
        {
            try
            {
                Path.GetFullPath( path );
            }
            catch( Exception e )
            {
                errorDescription = e.Message;
                return false;
            }

            errorDescription = null;
            return true;
        }
    }
}
