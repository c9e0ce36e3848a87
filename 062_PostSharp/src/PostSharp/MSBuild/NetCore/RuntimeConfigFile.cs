/*
 * Loads a *.runtimeconfig.json into a small object model (target framework, framework name and
 * version, additional probing paths) and writes that model back as JSON. A process-wide cache
 * keyed by full path lets repeated loads of an unchanged file return the same mutable instance.
 * Deserialize reuses a cached entry only when the file's UTC last-write time matches the time
 * stored in it, and otherwise parses the file and replaces the entry. Serialize records the new
 * path and write time, so a later Deserialize of that path returns this same object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PostSharp.MSBuild.NetCore;

/// <summary>
/// Modifies the runtime configuration file (*.runtimeconfig.json).
/// </summary>
internal class RuntimeConfigFile
{
    /// <summary>
    /// Shared by all instances and callers in the process; ConcurrentDictionary allows lookups and
    /// stores from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RuntimeConfigFile> cache =
        new ConcurrentDictionary<string, RuntimeConfigFile>();

    private string filePath;
    private DateTime lastWriteTime;
    public RuntimeConfigRuntimeOptions RuntimeOptions;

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
        var fullPath = Path.GetFullPath(filePath);

        if (!File.Exists(fullPath))
        {
            throw new IOException("File does not exist: " + filePath);
        }

        var lastWriteTime = File.GetLastWriteTimeUtc(fullPath);

        // The timestamp is the only freshness check, so a file rewritten without a change in its
        // last-write time still yields the cached object.
        if (cache.TryGetValue(fullPath, out var file) && file.lastWriteTime == lastWriteTime)
        {
            return file;
        }

        var json = JToken.Parse(File.ReadAllText(fullPath));
        // The null-conditional chains turn a missing section into a null field instead of an
        // exception.
        var tfm = json["runtimeOptions"]?["tfm"]?.Value<string>();
        var name = json["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
        var version = json["runtimeOptions"]?["framework"]?["version"]?.Value<string>();
        var additionalProbingPaths = new List<string>();

        // An absent array yields an empty list, but a value present and not an array makes the
        // cast throw.
        foreach (var item in (JArray)json["runtimeOptions"]?["additionalProbingPaths"] ?? new JArray())
        {
            additionalProbingPaths.Add(item.Value<string>());
        }

        var runtimeConfigFile = new RuntimeConfigFile(fullPath, lastWriteTime)
        {
            RuntimeOptions = new RuntimeConfigRuntimeOptions()
            {
                Tfm = tfm,
                Framework = new RuntimeConfigFramework()
                {
                    Name = name,
                    Version = version
                },
                AdditionalProbingPaths = additionalProbingPaths.ToArray()
            }
        };

        cache[fullPath] = runtimeConfigFile;

        return runtimeConfigFile;
    }

    public void Serialize(string filePath)
    {
        // Only these properties are written, so any other settings in an earlier file at that path
        // are not kept.
        JObject json = new JObject(new JProperty("runtimeOptions",
            new JObject(
                new JProperty("tfm", RuntimeOptions.Tfm),
                new JProperty("framework", new JObject(
                    new JProperty("name", RuntimeOptions.Framework.Name),
                    new JProperty("version", RuntimeOptions.Framework.Version)
                )),
                new JProperty("additionalProbingPaths", new JArray(RuntimeOptions.AdditionalProbingPaths.AsEnumerable()))
            )
        ));
        var fullPath = Path.GetFullPath(filePath);
        File.WriteAllText(fullPath, json.ToString());
        // The time is read back after writing so that it equals what Deserialize will see and the
        // cache entry counts as current.
        var lastWriteTime = File.GetLastWriteTimeUtc(fullPath);
        this.filePath = fullPath;
        this.lastWriteTime = lastWriteTime;
        cache[fullPath] = this;
    }
}

/// <summary>
/// Runtime options for a runtime configuration file (*.runtimeconfig.json).
/// </summary>
internal class RuntimeConfigRuntimeOptions
{
    public string Tfm;
    public RuntimeConfigFramework Framework;
    public string[] AdditionalProbingPaths;
}

/// <summary>
/// Framework for a runtime configuration file (*.runtimeconfig.json).
/// </summary>
internal class RuntimeConfigFramework
{
    public string Name;
    public string Version;
}
