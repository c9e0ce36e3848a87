/*
 * Immutable record of a runtime framework: its id, NuGet version and directory.
 */
using NuGet.Versioning;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    public sealed class RuntimeFrameworkInfo
    {
        public string Id { get; }

        public NuGetVersion Version { get; }

        public string Directory { get; }

        public RuntimeFrameworkInfo(string id, NuGetVersion version, string directory)
        {
            this.Id = id;
            this.Version = version;
            this.Directory = directory;
        }

        public override string ToString()
        {
            // Doubled braces emit literal braces, e.g. {X, Version=1.0.0, Directory=d}.
            return $"{{{this.Id}, Version={this.Version}, Directory={this.Directory}}}";
        }
    }
}
