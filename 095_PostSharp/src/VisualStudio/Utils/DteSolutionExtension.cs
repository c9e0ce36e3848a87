/*
 * Wraps reads of a DTE Solution's FileName and FullName so that any exception from the read is
 * logged as a warning and becomes null. The directory helper builds on the file-name wrapper.
 */
using System;
using System.IO;

using EnvDTE;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    internal static class DteSolutionExtension
    {
        public static string GetFileNameSafe( this Solution solution )
        {
            try
            {
                return solution.FileName;
            }
            catch ( Exception )
            {
                TraceUtility.TraceWarning( "Cannot get solution FileName" );
                return null;
            }
        }

        public static string GetDirectorySafe( this Solution solution )
        {
            var fileName = solution.GetFileNameSafe();
            // Null, empty, or invalid-character names yield null, so Path.GetDirectoryName never
            // sees input it would reject.
            if ( string.IsNullOrEmpty( fileName ) || fileName.IndexOfAny( Path.GetInvalidPathChars() ) >= 0 )
            {
                return null;
            }
            else
            {
                return Path.GetDirectoryName( fileName );
            }
        }

        public static string GetFullNameSafe( this Solution solution )
        {
            try
            {
                return solution.FullName;
            }
            catch ( Exception )
            {
                TraceUtility.TraceWarning( "Cannot get solution FullName" );
                return null;
            }
        }
    }
}
