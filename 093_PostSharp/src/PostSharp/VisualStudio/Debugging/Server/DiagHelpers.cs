/*
 * Path helpers for diagnostics that use the characters from Path.GetInvalidPathChars. One returns
 * only the invalid characters of a path; the other removes them and takes the file name, returning
 * "(invalid path)" if that throws. A null path gives null from both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Server
{
    internal static class DiagHelpers
    {
        private static readonly HashSet<char> invalidPathCharacters = new HashSet<char>( Path.GetInvalidPathChars() );

        public static string GetInvalidPathCharacters( string path )
        {
            if ( path == null )
                return null;

            // Keeps only the invalid characters in their original order, so "a|b|c" gives "||".
            return new string( path.Where( x => invalidPathCharacters.Contains( x ) ).ToArray() );
        }

        public static string GetSafeFileName( string path )
        {
            try
            {
                if ( path == null )
                    return null;

                return Path.GetFileName( new string( path.Where( x => !invalidPathCharacters.Contains( x ) ).ToArray() ) );
            }
            catch
            {
                return "(invalid path)";
            }
        }
    }
}
