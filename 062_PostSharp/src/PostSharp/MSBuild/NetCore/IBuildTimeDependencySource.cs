/*
 * Describes a source of build-time dependencies: a cache identifier plus input files and package
 * name-version pairs, both resolved against a compiler tools directory.
 */
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore;

interface IBuildTimeDependencySource
{
    string GetCacheId();

    string[] GetInputFiles( string compilerToolsDirectory );

    IEnumerable<NameVersionPair> GetDependencyPackages( string compilerToolsDirectory );
}
