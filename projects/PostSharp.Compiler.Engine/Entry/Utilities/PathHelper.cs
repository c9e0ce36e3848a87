using System;
using System.IO;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Paths relative to a project, for messages.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Gives the path of <paramref name="path"/> relative to the directory of the file <paramref name="baseFilePath"/>;
        /// <c>false</c> when either is missing or they have no common root.
        /// </summary>
        public static bool TryGetRelativePath( string baseFilePath, string path, out string relativePath )
        {
            relativePath = null;

            if ( string.IsNullOrEmpty( baseFilePath ) || string.IsNullOrEmpty( path ) || !Path.IsPathRooted( baseFilePath ) || !Path.IsPathRooted( path ) )
                return false;

            string baseDirectory = Path.GetDirectoryName( Path.GetFullPath( baseFilePath ) );
            if ( baseDirectory == null )
                return false;

            Uri baseUri = new Uri( baseDirectory.TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar );
            Uri pathUri = new Uri( Path.GetFullPath( path ) );

            if ( baseUri.Scheme != pathUri.Scheme || !string.Equals( Path.GetPathRoot( baseDirectory ), Path.GetPathRoot( pathUri.LocalPath ), StringComparison.OrdinalIgnoreCase ) )
                return false;

            relativePath = Uri.UnescapeDataString( baseUri.MakeRelativeUri( pathUri ).ToString() ).Replace( '/', Path.DirectorySeparatorChar );
            return true;
        }
    }
}
