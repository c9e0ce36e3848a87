using System;
using System.IO;
using System.Threading;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Runs an operation on a file again when it fails because another process holds the file (a virus scanner, an
    /// indexer, a build node reading the previous output), a few times with a growing delay; other failures, and the
    /// last one, go to the caller.
    /// </summary>
    internal static class RetryFileOperation
    {
        private const int attempts = 5;
        private const int firstDelay = 100;

        public static T Run<T>( string path, Func<T> operation, FileAccess access )
        {
            for ( int attempt = 1;; attempt++ )
            {
                try
                {
                    return operation();
                }
                catch ( IOException e ) when ( attempt < attempts && !( e is FileNotFoundException ) && !( e is DirectoryNotFoundException ) )
                {
                    Thread.Sleep( firstDelay * attempt );
                }
                catch ( UnauthorizedAccessException ) when ( attempt < attempts && access != FileAccess.Read && File.Exists( path ) )
                {
                    // A file being replaced is denied for a moment.
                    Thread.Sleep( firstDelay * attempt );
                }
            }
        }

        public static void Run( string path, Action operation, FileAccess access )
            => Run( path, () =>
            {
                operation();
                return true;
            }, access );
    }
}
