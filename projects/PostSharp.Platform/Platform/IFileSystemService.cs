/*
 * Declares the file-system reads that code makes through a replaceable system service, so another
 * implementation can stand in for the real disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Platform
{
    /// <summary>
    /// Reads the file system.
    /// </summary>
    public interface IFileSystemService : ISystemService
    {
        DateTime GetLastWriteTime( string path );

        bool DirectoryExists( string path );

        IEnumerable<string> EnumerateFiles( string path, string searchPattern = null, SearchOption? searchOption = null );

        Stream OpenRead( string path );

        byte[] ReadAllBytes( string path );
    }
}
