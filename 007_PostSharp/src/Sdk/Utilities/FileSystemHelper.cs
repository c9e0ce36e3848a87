using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.Sdk.Utilities
{
    internal static class FileSystemHelper
    {
        /// <summary>
        /// Gets a per-machine directory where configuration file should be stored.
        /// </summary>
        /// <returns>Full path of the directory.</returns>
        public static string GetProgramDataDirectory()
        {
            return Path.Combine(
                Environment.GetEnvironmentVariable( "PROGRAMDATA" ) ??
                Environment.GetEnvironmentVariable( "LOCALAPPDATA" ) ??
                Environment.GetEnvironmentVariable( "TEMP" ) ??
                Path.GetTempPath(),
                "PostSharp" );
        }

        public static string GetTempDirectory()
        {
            return Path.Combine( Path.GetTempPath(), "PostSharp" );
        }

        /// <summary>
        /// Returns first directory in chain of predecessors containing a specified directory.
        /// </summary>
        /// <param name="searchedDirectoryPath">Directory from where we start our search. This directory is included to search as well.</param>
        /// <param name="directoryNameToFind">Name of the directory we are searching.</param>
        /// <returns>Path of directory which contains directory with name equal to <paramref name="directoryNameToFind"/>,
        /// null if such directory does not exist.</returns>
        public static string FindDirectoryInPredecessors( string searchedDirectoryPath, string directoryNameToFind )
        {
            while ( true )
            {
                if ( Directory.Exists( Path.Combine( searchedDirectoryPath, directoryNameToFind ) ) )
                {
                    return searchedDirectoryPath;
                }

                string parentDirectory = Path.GetDirectoryName( searchedDirectoryPath );
                if ( parentDirectory == null )
                {
                    return null;
                }

                searchedDirectoryPath = parentDirectory;
            }
        }

        public static string FindFileNamePatternInPredecessors( string searchedDirectoryPath, string fileNamePatternToFind )
        {
            while ( true )
            {
                if ( Directory.EnumerateFiles( searchedDirectoryPath, fileNamePatternToFind ).Any() )
                {
                    return searchedDirectoryPath;
                }

                string parentDirectory = Path.GetDirectoryName( searchedDirectoryPath );
                if ( parentDirectory == null )
                {
                    return null;
                }

                searchedDirectoryPath = parentDirectory;
            }
        }

        public static bool IsLockException( Exception e )
        {
            bool isLockException = false;

            if ( e is UnauthorizedAccessException )
            {
                isLockException = true;
            }
            else
            {
                var ioException = e as IOException;
                if ( ioException != null )
                {
                    var prophandlerlockeddevice = typeof( IOException ).GetProperty( "HResult", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
                    if ( (int)prophandlerlockeddevice.GetValue( ioException, null ) == unchecked((int)0x80070020) ) // Logical lock
                    {
                        isLockException = true;
                    }
                }
            }

            return isLockException;
        }

        /// <summary>
        /// Checks whether the path can be resolved to a full path.
        /// </summary>
        /// <param name="path">Depending on the path, it may be a directory or a file.</param>
        /// <param name="errorDescription">List of issues detected with path.</param>
        /// <returns>True in case path is valid.</returns>
        public static bool IsPathValid(string path, out string errorDescription)
        {
            try
            {
                Path.GetFullPath(path);
            }
            catch (Exception e)
            {
                errorDescription = e.Message;
                return false;
            }

            errorDescription = null;

            return true;
        }
    }
}
