/*
 * Reads a restore assets JSON file into plain objects and keeps each result in a process-wide
 * cache keyed by full path. Deserialize checks that the file exists and returns the cached
 * instance when the file's UTC last-write time is unchanged. Otherwise it parses the "targets",
 * "libraries" and "packageFolders" sections in turn into the nested target, dependency and library
 * objects. A missing section yields an empty collection rather than an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace PostSharp.MSBuild.NetCore {
    internal class AssetsFile {
        public int Version;
        /// <summary>
        /// Keyed by the parsed "targets" property names; a later key that parses to an equal pair
        /// replaces the earlier entry because the indexer is used.
        /// </summary>
        public Dictionary<FrameworkRidPair, AssetsFileRestoreTarget> Targets = new Dictionary<FrameworkRidPair, AssetsFileRestoreTarget>();
        public Dictionary<NameVersionPair, AssetsFileLibrary> Libraries = new Dictionary<NameVersionPair, AssetsFileLibrary>();
        public HashSet<string> PackageFolders = new HashSet<string>();
        private readonly string filePath;
        /// <summary>
        /// Set only through the two-argument constructor; Deserialize compares it with the file's
        /// current UTC write time to decide whether a cached instance is still current.
        /// </summary>
        private readonly DateTime lastWriteTime;
        /// <summary>
        /// Shared by all threads; two concurrent misses on one path both parse, and the last write
        /// into the dictionary wins.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AssetsFile> cache = new ConcurrentDictionary<string, AssetsFile>();

        public AssetsFile() { }

        public AssetsFile( string filePath, DateTime lastWriteTime ) {
            this.filePath = filePath;
            this.lastWriteTime = lastWriteTime;
        }

        /// <summary>
        /// A cache hit returns a shared instance, so a caller that mutates the result changes what
        /// later callers get for the same path. Throws IOException when the file is absent.
        /// </summary>
        public static AssetsFile Deserialize( string filePath ) {
            // Compute full file path for caching consistency
            string fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath))
            {
                throw new IOException("File does not exist: " + filePath);
            }
            DateTime lastWriteTime = File.GetLastWriteTimeUtc(fullPath);
            // A relative path and its absolute form resolve to one key and hit the same entry; an
            // edited file gets a new timestamp and is parsed again.
            if (cache.TryGetValue(fullPath, out AssetsFile cachedAssetsFile) && cachedAssetsFile.lastWriteTime == lastWriteTime) {
                return cachedAssetsFile;
            }
            AssetsFile assetsFile = new AssetsFile( fullPath, lastWriteTime );
            var json = JToken.Parse( File.ReadAllText( fullPath ) );
            assetsFile.Version = json["version"].Value<int>();
            // Casting a missing section to JObject gives null, which falls back to an empty
            // object, so the loop does nothing.
            foreach ( KeyValuePair<string, JToken> target in (JObject) json["targets"] ?? new JObject() ) {
                FrameworkRidPair frameworkRidPair = FrameworkRidPair.Parse( target.Key );
                var restoreTarget = assetsFile.Targets[frameworkRidPair] = new AssetsFileRestoreTarget();
                foreach ( KeyValuePair<string, JToken> dependency in (JObject) target.Value ?? new JObject() ) {
                    NameVersionPair nameVersionPair = NameVersionPair.Parse( dependency.Key );
                    var targetDependency = restoreTarget.Dependencies[nameVersionPair] = new AssetsFileTargetDependency();
                    targetDependency.Type = dependency.Value["type"]?.Value<string>();
                    targetDependency.Framework = dependency.Value["framework"]?.Value<string>();

                    foreach ( KeyValuePair<string, JToken> deps in (JObject) dependency.Value?["dependencies"] ?? new JObject() ) {
                        // Entries whose text is not a valid NuGet version range are skipped; for
                        // example, "[1.0.0, )" parses and is stored under the package name.
                        if ( VersionRange.TryParse( deps.Value?.Value<string>(), out VersionRange versionRange ) ) {
                            targetDependency.Dependencies.Add( deps.Key, versionRange );
                        }
                    }

                    targetDependency.Runtime = new HashSet<string>();
                    // Only the asset paths (property names) under "runtime" are kept; their
                    // metadata objects are dropped.
                    foreach ( KeyValuePair<string, JToken> runtime in (JObject) dependency.Value?["runtime"] ?? new JObject() ) {
                        targetDependency.Runtime.Add( runtime.Key );
                    }

                    targetDependency.RuntimeTargets = new Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec>();
                    foreach ( KeyValuePair<string, JToken> runtimeTarget in (JObject) dependency.Value?["runtimeTargets"] ?? new JObject() ) {
                        // Keyed by asset path, with only its asset type and runtime identifier
                        // copied; either is null when absent.
                        var assetsFileRuntimeTargetsLibrarySpec = targetDependency.RuntimeTargets[runtimeTarget.Key] =
                            new AssetsFileRuntimeTargetsLibrarySpec();
                        assetsFileRuntimeTargetsLibrarySpec.AssetType = runtimeTarget.Value?["assetType"]?.Value<string>();
                        assetsFileRuntimeTargetsLibrarySpec.Rid = runtimeTarget.Value?["rid"]?.Value<string>();
                    }
                }
            }

            foreach ( KeyValuePair<string, JToken> library in (JObject) json["libraries"] ?? new JObject() ) {
                NameVersionPair nameVersionPair = NameVersionPair.Parse( library.Key );
                var assetsFileLibrary = assetsFile.Libraries[nameVersionPair] = new AssetsFileLibrary();
                assetsFileLibrary.Sha512 = library.Value?["sha512"]?.Value<string>();
                assetsFileLibrary.Type = library.Value?["type"]?.Value<string>();
                assetsFileLibrary.Path = library.Value?["path"]?.Value<string>();
                assetsFileLibrary.HasTools = library.Value?["hasTools"]?.Value<bool>() ?? false;
                // Files stays null when "files" is absent, while an empty array gives a
                // zero-length array.
                assetsFileLibrary.Files = library.Value?["files"]?.Value<JArray>()?.Select(t => t?.Value<string>())?.ToArray();
            }

            foreach ( KeyValuePair<string, JToken> packageFolder in (JObject) json["packageFolders"] ?? new JObject() )
                assetsFile.PackageFolders.Add( packageFolder.Key );
            // Add to cache using fullPath
            cache[fullPath] = assetsFile;
            return assetsFile;
        }
    }

    internal class AssetsFileRestoreTarget {
        public Dictionary<NameVersionPair, AssetsFileTargetDependency> Dependencies = new Dictionary<NameVersionPair, AssetsFileTargetDependency>();
    }

    internal class AssetsFileTargetDependency {
        public string Type;
        public string Framework;
        public Dictionary<string, VersionRange> Dependencies = new Dictionary<string, VersionRange>();
        public HashSet<string> Runtime = new HashSet<string>();
        public Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec> RuntimeTargets = new Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec>();
    }

    internal class AssetsFileRuntimeTargetsLibrarySpec {
        public string AssetType;
        public string Rid;
    }

    internal class AssetsFileLibrary {
        public string Sha512;
        public string Type;
        public string Path;
        public bool HasTools;
        public string[] Files;
    }
}
