/*
 * Declares one fixed build-time dependency package, System.Runtime.Serialization.Formatters 9.0.0,
 * with a constant cache id and no input files.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore
{
    internal class BinaryFormatterDependencySource : IBuildTimeDependencySource
    {
        public string GetCacheId()
        {
            return "binfor";
        }

        public IEnumerable<NameVersionPair> GetDependencyPackages( string compilerToolsDirectory )
        {
            return
                new[]
                {
                    new NameVersionPair( "System.Runtime.Serialization.Formatters", NuGet.Versioning.NuGetVersion.Parse( "9.0.0" ) )
                };
        }

        public string[] GetInputFiles( string compilerToolsDirectory )
        {
            // None of the three members reads compilerToolsDirectory, so the result is the same
            // for any tools directory.
            return Array.Empty<string>();
        }
    }
}
