/*
 * File-system queries and reads offered as a system service: write times, existence checks, file
 * and directory listings, and opening or reading whole files.
 */
using System;

namespace PostSharp.Platform
{
    internal interface IFileSystemProvider : ISystemService
    {
        DateTime GetLastWriteTime(string path);

        bool FileExists(string path);

        bool DirectoryExists( string path );

        /// <summary>
        /// The search pattern and search option are optional and default to null when omitted.
        /// </summary>
        string[] GetFiles( string path, string searchPattern = null, System.IO.SearchOption? searchOption = default );

        string[] GetDirectories( string path, string searchPattern = null, System.IO.SearchOption? searchOption = default );

        System.IO.Stream OpenRead( string path );

        byte[] ReadAllBytes( string path );
    }
}
