/*
 * Immutable value holding a runtime framework's name, NuGet version and directory, each set once
 * by the constructor.
 */
using NuGet.Versioning;

namespace PostSharp.MSBuild.NetCore
{
    internal struct RuntimeFramework
    {
        public string Name { get; }

        public NuGetVersion Version { get; }

        public string Directory { get; }

        public RuntimeFramework( string name, NuGetVersion version, string directory )
        {
            this.Name = name;
            this.Version = version;
            this.Directory = directory;
        }
    }
}
