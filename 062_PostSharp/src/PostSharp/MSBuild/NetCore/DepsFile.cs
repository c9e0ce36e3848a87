/*
 * Reads a .NET deps JSON file into an in-memory model of runtime target, per-framework targets and
 * libraries, and writes that model back as JSON. Deserialize parses each section into dictionaries
 * keyed by framework or by name/version pair, and returns a cached instance when the file's UTC
 * last-write time matches the one recorded. Serialize builds the JSON tree from the same
 * dictionaries, writes it, and stores this instance in the cache under the written path. A later
 * Deserialize of that path then returns the same object while the file is unchanged. Cached
 * instances are shared and mutable, so edits to a returned object are seen by later callers that
 * hit the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;

#pragma warning disable 659

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Entire data set of a deps file.
    /// </summary>
    internal class DepsFile
    {
        /// <summary>
        /// Static and thread-safe, keyed by full path with the default case-sensitive string
        /// comparison, so differently cased spellings of one path get separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DepsFile> cache = new ConcurrentDictionary<string, DepsFile>();

        private string filePath;
        /// <summary>
        /// UTC write time of the file when this instance was read or last written; Deserialize
        /// compares it with the file's current time to decide whether the cached instance is stale.
        /// </summary>
        private DateTime lastWriteTime;

        public DepsFileRuntimeTarget RuntimeTarget;
        public Dictionary<NuGetFramework, DepsFileTarget> Targets = new Dictionary<NuGetFramework, DepsFileTarget>();
        public Dictionary<NameVersionPair, DepsFileLibrary> Libraries = new Dictionary<NameVersionPair, DepsFileLibrary>();

        /// <summary>
        /// Leaves filePath null and lastWriteTime at its default, so such an instance enters the
        /// cache only once Serialize has run.
        /// </summary>
        public DepsFile() { }

        public DepsFile(string filePath, DateTime lastWriteTime)
        {
            this.filePath = filePath;
            this.lastWriteTime = lastWriteTime;
        }

        public static DepsFile Deserialize(string filePath)
        {
            // Normalizing the path lets relative and absolute spellings of one file share a cache
            // entry.
            var fullFilePath = Path.GetFullPath(filePath);
            if (!File.Exists(fullFilePath))
            {
                throw new IOException("File does not exist: " + filePath);
            }

            var fileWriteTime = File.GetLastWriteTimeUtc(fullFilePath);
            if (cache.TryGetValue(fullFilePath, out var existingEntry))
            {
                // A differing time falls through to a full reparse, and the stale entry is
                // overwritten at the end.
                if (existingEntry.lastWriteTime == fileWriteTime)
                {
                    return existingEntry;
                }
            }
            var retVal = new DepsFile(fullFilePath, fileWriteTime);
            var root = JToken.Parse(File.ReadAllText(fullFilePath));

            // NOTE: We intentionally do not look for an anonymous runtime target.

            retVal.RuntimeTarget = new DepsFileRuntimeTarget();
            // The name is stored as a framework, so Serialize writes it back in its full form such
            // as ".NETCoreApp,Version=v2.0".
            retVal.RuntimeTarget.Name = NuGetFramework.Parse((string)root["runtimeTarget"]?["name"]);
            retVal.RuntimeTarget.Signature = (string)root["runtimeTarget"]?["signature"];

            // A missing "targets" section falls back to an empty object, so the loop does nothing
            // instead of failing.
            foreach (var targetValueSet in (JObject)root["targets"] ?? new JObject())
            {
                var targetName = (string)targetValueSet.Key;
                NuGetFramework targetFramework = NuGetFramework.Parse(targetName);
                // Assigning through the indexer means a later key that parses to an equal
                // framework replaces the earlier target rather than throwing.
                DepsFileTarget target = retVal.Targets[targetFramework] = new DepsFileTarget();

                foreach (var libraryValueSet in (JObject)targetValueSet.Value ?? new JObject())
                {
                    var libraryKey = (string)libraryValueSet.Key;
                    // Parse throws ArgumentException unless the key splits into exactly a name and
                    // a version, so one malformed library key aborts the whole read.
                    NameVersionPair libraryNameVersion = NameVersionPair.Parse(libraryKey);
                    DepsFileDependency library = target.Dependencies[libraryNameVersion] = new DepsFileDependency();
                    foreach (var dependencyValueSet in (JObject)libraryValueSet.Value?["dependencies"] ?? new JObject())
                    {
                        var dependencyVersionValue = (string)dependencyValueSet.Value;
                        // Dependency versions that don't parse as NuGet versions are dropped
                        // silently; the set also collapses duplicates whose names differ only by
                        // case.
                        if (NuGetVersion.TryParse(dependencyVersionValue, out var version))
                        {
                            library.Dependencies.Add(new NameVersionPair(dependencyValueSet.Key, version));
                        }
                    }
                    library.Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
                    foreach (var runtimeLibrarySet in (JObject)libraryValueSet.Value?["runtime"] ?? new JObject())
                    {
                        DepsFileRuntimeLibrarySpec runtimeLibrary = library.Runtime[runtimeLibrarySet.Key] = new DepsFileRuntimeLibrarySpec();
                        string assemblyVersionText = (string)runtimeLibrarySet.Value["assemblyVersion"];
                        // A missing or unparsable assemblyVersion leaves AssemblyVersion null;
                        // this also covers the empty string Serialize writes for a null version,
                        // so a round trip keeps null.
                        if (assemblyVersionText != null && Version.TryParse(assemblyVersionText, out var assemblyVersion))
                        {
                            runtimeLibrary.AssemblyVersion = assemblyVersion;
                        }
                        // fileVersion is kept as raw text; an empty string written by Serialize
                        // reads back as empty, not null.
                        runtimeLibrary.FileVersion = (string)runtimeLibrarySet.Value["fileVersion"];
                    }

                    library.RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();
                    foreach (var runtimeTargetLibrarySet in (JObject)libraryValueSet.Value?["runtimeTargets"] ?? new JObject())
                    {
                        var assetSet = library.RuntimeTargets[runtimeTargetLibrarySet.Key] = new DepsFileRuntimeTargetsLibrarySpec();

                        string assemblyVersionText = (string)runtimeTargetLibrarySet.Value["assemblyVersion"];
                        if (assemblyVersionText != null && Version.TryParse(assemblyVersionText, out var assemblyVersion))
                        {
                            assetSet.AssemblyVersion = assemblyVersion;
                        }
                        assetSet.FileVersion = (string)runtimeTargetLibrarySet.Value["fileVersion"];
                        assetSet.AssetType = (string)runtimeTargetLibrarySet.Value?["assetType"];
                        assetSet.Rid = (string)runtimeTargetLibrarySet.Value?["rid"];
                    }
                }
            }

            // Library entries are keyed the same way as target entries but read independently;
            // nothing checks that the two sections list the same libraries.
            foreach (var librarySet in (JObject)root["libraries"] ?? new JObject())
            {
                NameVersionPair libraryKey = NameVersionPair.Parse(librarySet.Key);
                DepsFileLibrary library = retVal.Libraries[libraryKey] = new DepsFileLibrary();
                library.Sha512 = (string)librarySet.Value?["sha512"];
                library.Type = (string)librarySet.Value?["type"];
                library.Path = (string)librarySet.Value?["path"];
                // An absent "serviceable" becomes false; a present value must convert to bool.
                library.Serviceable = (bool)(librarySet.Value?["serviceable"] ?? false);
                library.HashPath = (string)librarySet.Value?["hashPath"];
            }

            // Only a completed parse is cached, so a read that throws leaves any earlier entry in
            // place.
            cache[fullFilePath] = retVal;
            return retVal;
        }

        public void Serialize(string filePath)
        {
            // RuntimeTarget and its Name must be set before calling. Null strings and null
            // assembly versions are written as empty strings, and the dependencies, runtime and
            // runtimeTargets objects are always written, even when empty. Dependency versions use
            // the normalized form, so "1.0" becomes "1.0.0".
            var json = new JObject(
                new JProperty("runtimeTarget", new JObject(new JProperty("name", RuntimeTarget.Name.GetDotNetFrameworkName(DefaultFrameworkNameProvider.Instance)), new JProperty("signature", RuntimeTarget.Signature))),
                new JProperty("targets", new JObject(
                    Targets.Select(target =>
                        new JProperty(target.Key.GetDotNetFrameworkName(DefaultFrameworkNameProvider.Instance),
                        new JObject(
                            target.Value.Dependencies.Select(dependency => new JProperty(dependency.Key.ToString(), new JObject(
                                new JProperty("dependencies", new JObject(
                                    dependency.Value.Dependencies.Select(packageDependency => new JProperty(packageDependency.Name, packageDependency.Version.ToNormalizedString())))),
                                new JProperty("runtime", new JObject(
                                    dependency.Value.Runtime.Select(runtimeLibrary => new JProperty(runtimeLibrary.Key, new JObject(
                                        new JProperty("assemblyVersion", runtimeLibrary.Value.AssemblyVersion?.ToString() ?? ""),
                                        new JProperty("fileVersion", runtimeLibrary.Value.FileVersion ?? "")))))),
                                new JProperty("runtimeTargets", new JObject(dependency.Value.RuntimeTargets.Select(runtimeTargetLibrary => new JProperty(runtimeTargetLibrary.Key, new JObject(
                                    new JProperty("rid", runtimeTargetLibrary.Value.Rid ?? ""),
                                    new JProperty("assetType", runtimeTargetLibrary.Value.AssetType ?? ""),
                                    new JProperty("assemblyVersion", runtimeTargetLibrary.Value.AssemblyVersion?.ToString() ?? ""),
                                    new JProperty("fileVersion", runtimeTargetLibrary.Value.FileVersion ?? ""))))))
                                )))))))
                    ),
                new JProperty("libraries", new JObject(
                    Libraries.Select(library => new JProperty(library.Key.ToString(), new JObject(
                        new JProperty("type", library.Value.Type ?? ""),
                        new JProperty("serviceable", library.Value.Serviceable),
                        new JProperty("sha512", library.Value.Sha512 ?? ""),
                        new JProperty("path", library.Value.Path ?? ""),
                        new JProperty("hashPath", library.Value.HashPath ?? ""))))))
            );

            var fullFilePath = Path.GetFullPath(filePath);
            File.WriteAllText(fullFilePath, json.ToString());
            // Recording the new write time and caching this instance means the next Deserialize of
            // this path returns this object instead of rereading the file.
            var writeTime = File.GetLastWriteTimeUtc(fullFilePath);
            this.filePath = fullFilePath;
            this.lastWriteTime = writeTime;
            cache[fullFilePath] = this;
        }
    }

    /// <summary>
    /// Describes a target/framework in the deps file.
    /// </summary>
    internal class DepsFileTarget
    {
        /// <summary>
        /// Keyed by library name and version, where name lookup ignores case.
        /// </summary>
        public Dictionary<NameVersionPair, DepsFileDependency> Dependencies = new Dictionary<NameVersionPair, DepsFileDependency>();
    }

    /// <summary>
    /// Describes a runtime target.
    /// </summary>
    internal class DepsFileRuntimeTarget
    {
        public NuGetFramework Name;
        public string Signature;
    }

    /// <summary>
    /// Information related to a specific dependency + target.
    /// </summary>
    internal class DepsFileDependency
    {
        /// <summary>
        /// Name/version pairs this library depends on within the same target.
        /// </summary>
        public HashSet<NameVersionPair> Dependencies = new HashSet<NameVersionPair>();
        /// <summary>
        /// Keyed by the JSON property name of each runtime asset.
        /// </summary>
        public Dictionary<string, DepsFileRuntimeLibrarySpec> Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
        public Dictionary<string, DepsFileRuntimeTargetsLibrarySpec> RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();
    }

    internal class DepsFileRuntimeLibrarySpec
    {
        public Version AssemblyVersion;
        public string FileVersion;
    }

    internal class DepsFileRuntimeTargetsLibrarySpec
    {
        public string Rid;
        public string AssetType;
        public Version AssemblyVersion;
        public string FileVersion;
    }

    internal class DepsFileLibrary
    {
        public string Type;
        public bool Serviceable;
        public string Sha512;
        public string Path;
        public string HashPath;
    }

    static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the stored value for the key, or creates a default-constructed value, stores it
        /// and returns it. For example, the first call with key k on an empty dictionary adds a new
        /// TValue, and a second call with k returns that same instance.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = new TValue();
                dictionary.Add(key, value);
            }
            return value;
        }
    }
}
