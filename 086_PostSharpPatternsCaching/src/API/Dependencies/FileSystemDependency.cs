/*
 * Serializable dependency on a path; the internal setter leaves only the constructor to set it
 * outside this assembly.
 */
using System;

namespace PostSharp.Patterns.Caching.API.Dependencies
{
    [Serializable]
    public sealed class FileSystemDependency : CacheItemDependency
    {
        public String Path { get; internal set; }

        public FileSystemDependency( string path )
        {
            this.Path = path;
        }
    }
}
