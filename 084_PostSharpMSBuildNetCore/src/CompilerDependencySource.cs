/*
 * Reads a dependencies.xml file from a compiler tools directory and turns each Dependency element
 * into a package name and NuGet version pair. That same file is reported as the only input file,
 * and a fixed cache id is returned with it.
 */
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PostSharp.MSBuild.NetCore
{
    internal class CompilerDependencySource : IBuildTimeDependencySource
    {
        private readonly IBuildClient buildClient;

        public CompilerDependencySource(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        public string GetCacheId()
        {
            // This value must change whenever the content of the package has change (like a new Release build).
            return "ps6.7.7.0-289fde3";
        }

        public IEnumerable<NameVersionPair> GetDependencyPackages(string compilerToolsDirectory)
        {
            var dependenciesXmlPath = Path.Combine(compilerToolsDirectory, "dependencies.xml");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies xml: {dependenciesXmlPath}(exists: {File.Exists(dependenciesXmlPath)})");
            // A missing file is logged as a recoverable error and returns null, not an empty
            // sequence, so callers must check for null.
            if (!File.Exists(dependenciesXmlPath))
            {
                this.buildClient.Logger.LogRecoverableError($"Compiler's dependencies.xml does not exist in tools directory.");
                return null;
            }

            var document = XDocument.Load(dependenciesXmlPath);

            // Select runs lazily, so elements are read only when the result is enumerated. A
            // missing Id or Version attribute throws a NullReferenceException, and a malformed
            // version makes NuGetVersion.Parse throw.
            return document.Root.Elements("Dependency")
                           .Select(dependency => new NameVersionPair(dependency.Attribute("Id").Value,
                               NuGetVersion.Parse(dependency.Attribute("Version").Value)));
        }

        public string[] GetInputFiles(string compilerToolsDirectory)
        {
            // This path is returned even when the file does not exist.
            return new string[] { Path.Combine(compilerToolsDirectory, "dependencies.xml") };
        }
    }
}
