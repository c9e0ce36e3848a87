/*
 * Reads Solution properties so that any exception is traced as a warning and turned into null, and
 * derives the solution's folder from its file name.
 */
using EnvDTE;
using PostSharp.Settings;
using System;
using System.IO;

namespace PostSharp.VisualStudio.Utils
{
    internal static class DteSolutionExtension
    {
        public static string GetFileNameSafe( this Solution solution )
        {
            string fileName;
            try
            {
                fileName = solution.FileName;
            }
            catch ( Exception _ )
            {
                TraceUtility.TraceWarning( "Cannot get solution FileName" );
                fileName = null;
            }

            return fileName;
        }

        /// <summary>
        /// Null, empty names and names with invalid path characters give null before
        /// Path.GetDirectoryName sees them; for example "dir\App.sln" gives "dir".
        /// </summary>
        public static string GetDirectorySafe( this Solution solution )
        {
            string fileName = solution.GetFileNameSafe();            
            if ( string.IsNullOrEmpty( fileName ) || fileName.IndexOfAny( Path.GetInvalidPathChars() ) >= 0 )
            {
                return null;
            }
            else
            {
                return Path.GetDirectoryName(fileName);                
            }
        }

        public static string GetFullNameSafe( this Solution solution )
        {
            string fullName;
            try
            {
                fullName = solution.FullName;
            }
            catch ( Exception _ )
            {
                TraceUtility.TraceWarning( "Cannot get solution FullName" );
                fullName = null;
            }

            return fullName;
        }
    }
}
