/*
 * Reads and writes the runtimeOptions section of a runtime configuration JSON file. It keeps the
 * tfm, the framework name and version and the additional probing paths, and drops every other
 * property. Parsed results are cached per full path and reused while the file's last write time is
 * unchanged; Serialize writes the file and puts the writing instance into that cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PostSharp.MSBuild.NetCore
{
  /// <summary>
  /// Allows access to and modification of properties in a runtimeconfig.json file.
  /// </summary>
  internal class RuntimeConfigFile
  {
    private string filePath;

    private DateTime lastWriteTime;

    /// <summary>
    /// Shared by all instances and threads. Deserialize returns the cached object itself, so
    /// changing RuntimeOptions on it affects later callers for that path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RuntimeConfigFile> cache = new ConcurrentDictionary<string, RuntimeConfigFile>();

    public RuntimeConfigRuntimeOptions RuntimeOptions;

    /// <summary>
    /// Leaves filePath and lastWriteTime unset until Serialize assigns them.
    /// </summary>
    public RuntimeConfigFile()
    {
    }

    public RuntimeConfigFile( string filePath, DateTime lastWriteTime) 
    {
      this.filePath = filePath;
      this.lastWriteTime = lastWriteTime;
    }

    /// <summary>
    /// Reads data from a runtime configuration JSON file.
    /// </summary>
    /// <param name="filePath">File to read from.</param>
    /// <returns>A RuntimeConfigFile with data of the read file.</returns>
    public static RuntimeConfigFile Deserialize(string filePath)
    {
      string fullFilePath = Path.GetFullPath(filePath);

      if (!File.Exists(fullFilePath))
      {
        throw new IOException("File does not exist: " + filePath);
      }

      DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(fullFilePath);

      // A cached entry is reused only on an exact UTC time match; any change to the file causes a
      // fresh parse.
      if (cache.TryGetValue(fullFilePath, out var cachedData))
      {
        if (cachedData.lastWriteTime == lastWriteTimeUtc)
        {
          return cachedData;
        }
      }

      JToken jsonFile = JToken.Parse(File.ReadAllText(fullFilePath));

      // Each missing property yields null instead of throwing.
      string tfm = jsonFile["runtimeOptions"]?["tfm"]?.Value<string>();
      string frameworkName = jsonFile["runtimeOptions"]?["framework"]?["name"]?.Value<string>();
      string frameworkVersion = jsonFile["runtimeOptions"]?["framework"]?["version"]?.Value<string>();
      // A missing array becomes an empty one; a present value that is not an array makes this cast
      // throw.
      JArray probingPaths = (JArray)(jsonFile["runtimeOptions"]?["additionalProbingPaths"] ?? new JArray());

      RuntimeConfigFile result = new RuntimeConfigFile(fullFilePath, lastWriteTimeUtc)
      {
        RuntimeOptions = new RuntimeConfigRuntimeOptions
        {
          Tfm = tfm,
          Framework = new RuntimeConfigFramework
          {
            Name = frameworkName,
            Version = frameworkVersion
          },
          AdditionalProbingPaths = probingPaths.Select(x => x.Value<string>()).ToArray()
        }
      };

      // Replaces any stale entry for the same full path.
      cache[fullFilePath] = result;
      
      return result;
    }

    /// <summary>
    /// Writes runtimeconfig.json data to a file.
    /// </summary>
    /// <param name="filePath">File to write to.</param>
    public void Serialize(string filePath)
    {
      JObject jsonFile = 
        new JObject(
          new JProperty("runtimeOptions", 
            new JObject(
              new JProperty("tfm", this.RuntimeOptions.Tfm),
              new JProperty("framework", 
                new JObject( 
                  new JProperty("name", this.RuntimeOptions.Framework.Name),
                  new JProperty("version", this.RuntimeOptions.Framework.Version))),
              new JProperty("additionalProbingPaths", new JArray(this.RuntimeOptions.AdditionalProbingPaths.AsEnumerable())))));

      string fullFilePath = Path.GetFullPath(filePath);
      File.WriteAllText(fullFilePath, jsonFile.ToString());
      // Reads the time back after writing so that the cache entry matches what the next
      // Deserialize sees and is reused.
      DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(fullFilePath);

      this.filePath = fullFilePath;
      this.lastWriteTime = lastWriteTimeUtc;
      cache[fullFilePath] = this;
    }

  }
  
  internal class RuntimeConfigRuntimeOptions
  {
    public string Tfm;

    public RuntimeConfigFramework Framework;

    public string[] AdditionalProbingPaths;
  }

  internal class RuntimeConfigFramework
  {
    public string Name;

    public string Version;
  }

}
