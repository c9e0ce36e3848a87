/*
 * Loads and saves a JSON document whose "runtimeOptions" object holds tfm, framework entries and
 * additional probing paths, mapping it onto plain field classes. Deserialize parses a file and
 * keeps the result in a process-wide cache keyed by full path, reusing it while the file's UTC
 * last write time is unchanged. Serialize writes the object back and stores itself in that cache,
 * so a later Deserialize of that path returns this same instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PostSharp.MSBuild.NetCore
{
    class RuntimeConfigFile
    {
        /// <summary>
        /// Full path and UTC last write time of the file this instance was last read from or
        /// written to; Deserialize compares lastWriteTime with the file on disk to decide whether a
        /// cached instance is still current.
        /// </summary>
        private string filePath;
        private DateTime lastWriteTime;

        public RuntimeConfigRuntimeOptions RuntimeOptions;

        /// <summary>
        /// Shared across threads, with entries replaced but never removed. Callers get the cached
        /// object itself, so changes to its RuntimeOptions are seen by every later cache hit.
        /// </summary>
        static readonly ConcurrentDictionary<string, RuntimeConfigFile> cache =
            new ConcurrentDictionary<string, RuntimeConfigFile>();

        public RuntimeConfigFile()
        {
        }

        public RuntimeConfigFile(string filePath, DateTime lastWriteTime)
        {
            this.filePath = filePath;
            this.lastWriteTime = lastWriteTime;
        }

        public static RuntimeConfigFile Deserialize(string filePath)
        {
            var fileFullPath = Path.GetFullPath(filePath);

            if (!File.Exists(fileFullPath))
            {
                throw new IOException($"File does not exist: {filePath}");
            }

            var fileWriteTime = File.GetLastWriteTimeUtc(fileFullPath);

            // A cached entry whose write time differs falls through to a fresh parse, which
            // replaces it below.
            if (cache.TryGetValue(fileFullPath, out var instance))
            {
                if (instance.lastWriteTime == fileWriteTime)
                {
                    return instance;
                }
            }

            var json = JToken.Parse(File.ReadAllText(fileFullPath));
            string tfm = json["runtimeOptions"]?["tfm"]?.Value<string>();
            string frameworkName = json["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
            string frameworkVersion = json["runtimeOptions"]?["framework"]?["version"]?.Value<string>();
            // A missing or non-array "frameworks" value gives null here.
            var frameworksArray = json["runtimeOptions"]?["frameworks"] as JArray;

            var additionalProbingPaths = new System.Collections.Generic.List<string>();
            // If "additionalProbingPaths" is missing, the empty JArray fallback yields an empty
            // list.
            foreach (var path in (JArray)json["runtimeOptions"]?["additionalProbingPaths"] ?? new JArray())
            {
                additionalProbingPaths.Add(path.Value<string>());
            }

            // Frameworks comes from the "frameworks" array when it has items. Otherwise a single
            // entry is built from the "framework" object, and its name and version stay null if
            // that object is absent.
            var runtimeConfigFile = new RuntimeConfigFile(fileFullPath, fileWriteTime)
            {
                RuntimeOptions = new RuntimeConfigRuntimeOptions()
                {
                    Tfm = tfm,
                    Frameworks = frameworksArray != null && frameworksArray.Count > 0
                    ? frameworksArray.Select(f => new RuntimeConfigFramework
                        {
                            Name = f["name"]?.Value<string>(),
                            Version = f["version"]?.Value<string>()
                        }).ToArray()
                    : new RuntimeConfigFramework[]
                    {
                        new RuntimeConfigFramework
                        {
                            Name = frameworkName,
                            Version = frameworkVersion
                        }
                    },
                    AdditionalProbingPaths = additionalProbingPaths.ToArray()
                }
            };

            instance = runtimeConfigFile;

            cache[fileFullPath] = instance;
            return instance;
        }

        public void Serialize(string filePath)
        {
            // Mirrors Deserialize. A single framework is written as a "framework" object from
            // element 0, while two or more become a "frameworks" array of name/version objects.
            JObject json = new JObject(
                new JProperty("runtimeOptions",
                    new JObject(
                        new JProperty("tfm", this.RuntimeOptions.Tfm),
                        this.RuntimeOptions.Frameworks.Length <= 1 ? new JProperty("framework",
                            new JObject(
                                new JProperty("name", this.RuntimeOptions.Frameworks[0].Name),
                                new JProperty("version", this.RuntimeOptions.Frameworks[0].Version)
                            )) :
                            new JProperty("frameworks",
                                new JArray(this.RuntimeOptions.Frameworks.Select(x => new JObject(
                                        new JProperty("name", x.Name),
                                        new JProperty("version", x.Version)
                                    )
                                )))
                        ,
                        new JProperty("additionalProbingPaths", new JArray(this.RuntimeOptions.AdditionalProbingPaths.AsEnumerable())))
                ));

            var fileFullPath = Path.GetFullPath(filePath);
            File.WriteAllText(fileFullPath, json.ToString());
            // The write time is read back after writing so the cache entry matches what
            // Deserialize will see for this path. Deserialize can then return this instance
            // without reparsing.
            var fileWriteTime = File.GetLastWriteTimeUtc(fileFullPath);
            this.filePath = fileFullPath;
            this.lastWriteTime = fileWriteTime;
            cache[fileFullPath] = this;
        }
    }

    class RuntimeConfigRuntimeOptions
    {
        public string Tfm;
        public RuntimeConfigFramework[] Frameworks;
        public string[] AdditionalProbingPaths;
    }

    class RuntimeConfigFramework
    {
        public string Name;
        public string Version;
    }
}
