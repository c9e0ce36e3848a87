/*
 * Writes a runtime configuration JSON document: a single runtimeOptions object holding the target
 * framework moniker, one framework name and version, and a list of extra probing paths. Only
 * serialization is provided.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PostSharp.MSBuild.NetCore
{
    class RuntimeConfigJsonFile
    {
        public RuntimeConfigJsonRuntimeOptions RuntimeOptions;

        public string Serialize()
        {
            // RuntimeOptions, its Framework and AdditionalProbingPaths must all be set before this
            // call, because each is dereferenced without a null check.
            var doc = new JObject(
                new JProperty("runtimeOptions", new JObject(
                    new JProperty("tfm", RuntimeOptions.Tfm),
                    new JProperty("framework", new JObject(
                        new JProperty("name", RuntimeOptions.Framework.Name),
                        new JProperty("version", RuntimeOptions.Framework.Version))),
                    new JProperty("additionalProbingPaths", new JArray(
                        RuntimeOptions.AdditionalProbingPaths.AsEnumerable())))));

            return doc.ToString();
        }
    }

    class RuntimeConfigJsonRuntimeOptions
    {
        public string Tfm;
        public RuntimeConfigJsonFramework Framework;
        public string[] AdditionalProbingPaths;
    }

    class RuntimeConfigJsonFramework
    {
        public string Name;
        public string Version;
    }
}
