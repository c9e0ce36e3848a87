/*
 * Reads and writes a JSON dependency manifest as plain mutable objects: a runtime target,
 * per-framework package dependency graphs, and library metadata. Deserialize walks the three
 * top-level sections in turn. It parses target keys with NuGetFramework and "name/version" keys
 * with NameVersionPair, and treats any missing or non-object section as empty. Serialize builds a
 * new JObject tree from the same object graph, so a DepsFile can be read, edited through its
 * public dictionaries, and written back. The small classes below hold no logic; they are the shape
 * both methods fill and read.
 */
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.MSBuild.NetCore
{
    class DepsFile
    {
        public Dictionary<NuGetFramework, DepsFileTarget> Targets = new Dictionary<NuGetFramework, DepsFileTarget>();
        public DepsFileRuntimeTarget RuntimeTarget;
        /// <summary>
        /// Entries whose names differ only in casing collide here, because NameVersionPair compares
        /// names case-insensitively; the later entry overwrites the earlier one.
        /// </summary>
        public Dictionary<NameVersionPair, DepsFileLibrary> Libraries = new Dictionary<NameVersionPair, DepsFileLibrary>();

        public static DepsFile Deserialize(string fileContent)
        {
            DepsFile result = new DepsFile();
            // Malformed JSON makes JToken.Parse throw, and nothing here catches it, so a bad file
            // aborts the whole read.
            JToken doc = JToken.Parse(fileContent);

            // RuntimeTarget is assigned even when the section is absent, so Serialize can
            // dereference it on any deserialized file.
            result.RuntimeTarget = new DepsFileRuntimeTarget();
            result.RuntimeTarget.Name = NuGetFramework.Parse(doc["runtimeTarget"]?["name"]?.Value<string>());
            result.RuntimeTarget.Signature = doc["runtimeTarget"]?["signature"]?.Value<string>();

            // Populate targets
            foreach (var targetProperty in doc["targets"] as JObject ?? new JObject())
            {
                var targetName = NuGetFramework.Parse(targetProperty.Key);
                // Indexer assignment means a later key that parses to an equal framework replaces
                // the earlier target instead of throwing.
                var target = result.Targets[targetName] = new DepsFileTarget();

                foreach (var dependencyProperty in targetProperty.Value as JObject ?? new JObject())
                {
                    // Parse throws ArgumentException unless the key contains exactly one '/', and
                    // it also throws on an invalid version, so one malformed key aborts the whole
                    // deserialization.
                    var dependencyName = NameVersionPair.Parse(dependencyProperty.Key);
                    var dependency = target.Dependencies[dependencyName] = new DepsFileDependency();

                    foreach (var dependencyPackageDependencyProperty in dependencyProperty.Value?["dependencies"] as JObject ?? new JObject())
                    {
                        // Unlike the keys, nested versions that fail to parse are skipped
                        // silently: {"Foo": "1.0"} adds Foo/1.0.0, while {"Foo": "abc"} adds
                        // nothing.
                        if (NuGetVersion.TryParse(dependencyPackageDependencyProperty.Value?.Value<string>(), out var packageDependencyVersion))
                        {
                            dependency.Dependencies.Add(new NameVersionPair(dependencyPackageDependencyProperty.Key, packageDependencyVersion));
                        }
                    }

                    dependency.Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
                    foreach (var libraryRuntimeLibraryProperty in dependencyProperty.Value?["runtime"] as JObject ?? new JObject())
                    {
                        // Keyed by the raw property name; the dictionary uses the default
                        // case-sensitive string comparer.
                        var libraryRuntimeLibrary = dependency.Runtime[libraryRuntimeLibraryProperty.Key] = new DepsFileRuntimeLibrarySpec();
                        var assemblyVersionText = libraryRuntimeLibraryProperty.Value["assemblyVersion"]?.Value<string>();
                        if (assemblyVersionText != null)
                        {
                            // An assemblyVersion that is absent or not a valid System.Version
                            // leaves AssemblyVersion null, which Serialize later writes as an
                            // empty string.
                            if (Version.TryParse(assemblyVersionText, out var assemblyVersion))
                            {
                                libraryRuntimeLibrary.AssemblyVersion = assemblyVersion;
                            }
                        }

                        // fileVersion is kept as raw text, with no validation.
                        libraryRuntimeLibrary.FileVersion = libraryRuntimeLibraryProperty.Value["fileVersion"]?.Value<string>();
                    }

                    dependency.RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();
                    foreach (var libraryRuntimeLibraryProperty in dependencyProperty.Value?["runtimeTargets"] as JObject ?? new JObject())
                    {
                        // Same handling as the runtime section above; in addition, rid and
                        // assetType are copied as-is and stay null when absent.
                        var libraryRuntimeLibrary = dependency.RuntimeTargets[libraryRuntimeLibraryProperty.Key] = new DepsFileRuntimeTargetsLibrarySpec();
                        var assemblyVersionText = libraryRuntimeLibraryProperty.Value["assemblyVersion"]?.Value<string>();
                        if (assemblyVersionText != null)
                        {
                            if (Version.TryParse(assemblyVersionText, out var assemblyVersion))
                            {
                                libraryRuntimeLibrary.AssemblyVersion = assemblyVersion;
                            }
                        }

                        libraryRuntimeLibrary.FileVersion = libraryRuntimeLibraryProperty.Value["fileVersion"]?.Value<string>();
                        libraryRuntimeLibrary.AssetType = libraryRuntimeLibraryProperty.Value?["assetType"]?.Value<string>();
                        libraryRuntimeLibrary.Rid = libraryRuntimeLibraryProperty.Value?["rid"]?.Value<string>();
                    }
                }
            }

            // Populate libraries
            foreach (var libraryProperty in doc["libraries"] as JObject ?? new JObject())
            {
                // Library keys go through the same throwing NameVersionPair.Parse as dependency
                // keys.
                var library = result.Libraries[NameVersionPair.Parse(libraryProperty.Key)] = new DepsFileLibrary();

                library.Sha512 = libraryProperty.Value?["sha512"]?.Value<string>();
                library.Type = libraryProperty.Value?["type"]?.Value<string>();
                library.Path = libraryProperty.Value?["path"]?.Value<string>();
                // A missing serviceable flag reads as false.
                library.Serviceable = libraryProperty.Value?["serviceable"]?.Value<bool>() ?? false;
                library.HashPath = libraryProperty.Value?["hashPath"]?.Value<string>();
            }

            return result;
        }

        /// <summary>
        /// Writes runtimeTarget, then targets, then libraries, and requires RuntimeTarget and its
        /// Name to be non-null. Null strings and versions are written as empty strings rather than
        /// omitted, and empty collections become empty objects. A round trip can therefore add
        /// properties that the input lacked.
        /// </summary>
        public string Serialize()
        {
            JObject doc = new JObject(
                new JProperty("runtimeTarget", new JObject(
                    new JProperty("name", RuntimeTarget.Name.GetDotNetFrameworkName(DefaultFrameworkNameProvider.Instance)),
                    new JProperty("signature", RuntimeTarget.Signature))),
                new JProperty("targets", new JObject(
                    Targets.Select(target => new JProperty(target.Key.GetDotNetFrameworkName(DefaultFrameworkNameProvider.Instance), new JObject(
                        target.Value.Dependencies.Select(dependency => new JProperty(dependency.Key.ToString(), new JObject(
                            new JProperty("dependencies", new JObject(dependency.Value.Dependencies.Select(packageDependency => new JProperty(packageDependency.Name, packageDependency.Version.ToNormalizedString())))),
                            new JProperty(
                                "runtime",
                                new JObject(
                                    dependency.Value.Runtime.Select(runtimeLibrary => new JProperty(runtimeLibrary.Key, new JObject(
                                        new JProperty("assemblyVersion", runtimeLibrary.Value.AssemblyVersion?.ToString() ?? ""),
                                        new JProperty("fileVersion", runtimeLibrary.Value.FileVersion ?? ""
                                        ))))

                                    )),
                            new JProperty(
                                "runtimeTargets",
                                new JObject(
                                    dependency.Value.RuntimeTargets.Select(runtimeTargetLibrary => new JProperty(runtimeTargetLibrary.Key, new JObject(
                                        new JProperty("rid", runtimeTargetLibrary.Value.Rid ?? ""),
                                        new JProperty("assetType", runtimeTargetLibrary.Value.AssetType ?? ""),
                                        new JProperty("assemblyVersion", runtimeTargetLibrary.Value.AssemblyVersion?.ToString() ?? ""),
                                        new JProperty("fileVersion", runtimeTargetLibrary.Value.FileVersion ?? ""))
                                        ))
                                    )))))))))),
                new JProperty(
                    "libraries",
                    new JObject(
                        Libraries.Select(library => new JProperty(library.Key.ToString(), new JObject(
                            new JProperty("type", library.Value.Type ?? ""),
                            new JProperty("serviceable", library.Value.Serviceable),
                            new JProperty("sha512", library.Value.Sha512 ?? ""),
                            new JProperty("path", library.Value.Path ?? ""),
                            new JProperty("hashPath", library.Value.HashPath ?? "")))))));

            // JToken.ToString() produces indented JSON.
            return doc.ToString();
        }
    }

    class DepsFileTarget
    {
        public Dictionary<NameVersionPair, DepsFileDependency> Dependencies = new Dictionary<NameVersionPair, DepsFileDependency>();
    }

    class DepsFileRuntimeTarget
    {
        public NuGetFramework Name;
        public string Signature;
    }

    class DepsFileDependency
    {
        /// <summary>
        /// Being a set, it stores each name/version pair once, with names compared
        /// case-insensitively.
        /// </summary>
        public HashSet<NameVersionPair> Dependencies = new HashSet<NameVersionPair>();
        public Dictionary<string, DepsFileRuntimeLibrarySpec> Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
        public Dictionary<string, DepsFileRuntimeTargetsLibrarySpec> RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();
    }

    class DepsFileRuntimeLibrarySpec
    {
        public Version AssemblyVersion;
        public string FileVersion;
    }

    class DepsFileRuntimeTargetsLibrarySpec
    {
        public string Rid;
        public string AssetType;
        public Version AssemblyVersion;
        public string FileVersion;
    }

    class DepsFileLibrary
    {
        public string Type;
        public bool Serviceable;
        public string Sha512;
        public string Path;
        public string HashPath;
    }
}
