/*
 * Reads the compiler's build-time dependency packages from a dependencies.xml file in the compiler
 * tools directory. It reports that same file as the only input file, next to a fixed cache id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild.NetCore
{
    internal class CompilerDependencySource : IBuildTimeDependencySource
    {
        private readonly IBuildClient buildClient;

        public CompilerDependencySource( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        public string GetCacheId()
        {
            return "ps2026.0.18.0-ea77d3b";
        }

        public IEnumerable<NameVersionPair> GetDependencyPackages( string compilerToolsDirectory )
        {
            var dependenciesXmlPath = Path.Combine( compilerToolsDirectory, "dependencies.xml" );
            this.buildClient.Logger.LogVerbose( $"Compiler dependencies xml: {dependenciesXmlPath}(exists: {File.Exists( dependenciesXmlPath )})" );

            if ( !File.Exists( dependenciesXmlPath ) )
            {
                this.buildClient.Logger.LogRecoverableError( $"Compiler's 'dependencies.xml' does not exist in tools directory '{compilerToolsDirectory}'." );
                // Returns null, not an empty sequence, after logging a recoverable error, so
                // callers must handle null.
                return null;
            }

            // Each Dependency child of the root gives one pair built from its Id and Version
            // attributes. Select is deferred, so a missing attribute or a version that cannot be
            // parsed throws when the result is enumerated, not here.
            return XDocument.Load( dependenciesXmlPath ).Root.Elements( "Dependency" )
                    .Select(
                        dependency =>
                            new NameVersionPair(
                                dependency.Attribute( "Id" ).Value,
                                NuGet.Versioning.NuGetVersion.Parse( dependency.Attribute( "Version" ).Value ) ) );
        }

        public string[] GetInputFiles( string compilerToolsDirectory )
        {
            // The path is listed even when the file is missing, and it is the same path
            // GetDependencyPackages reads.
            return new[] { Path.Combine( compilerToolsDirectory, "dependencies.xml" ) };
        }
    }
}
