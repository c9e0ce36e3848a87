/*
 * Reads a response file line by line, keeping values that follow recognised "--name:" prefixes,
 * which are matched without regard to case. It reports the required properties that were left
 * unset. Unrecognised lines are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    sealed class RspData
    {
        /// <summary>
        /// References are kept in file order, and duplicates are kept.
        /// </summary>
        readonly List<string> resolvedReferences = new List<string>();

        public string TemporaryOutputDirectory { get; private set; }
        public string Output { get; private set; }
        public string TargetFrameworkMoniker { get; private set; }
        /// <summary>
        /// Marks a property that may stay null without GetNullProperties reporting it.
        /// </summary>
        [Optional]
        public string Configuration { get; private set; }
        [Optional]
        public string Platform { get; private set; }

        public IEnumerable<string> ResolvedReferences => resolvedReferences;

        /// <summary>
        /// Checks every public property by reflection. ResolvedReferences is never null, so only
        /// TemporaryOutputDirectory, Output and TargetFrameworkMoniker can be reported.
        /// </summary>
        public string[] GetNullProperties()
        {
            var nullProperties = new List<string>();
            foreach (var property in GetType().GetProperties())
            {
                if (property.GetValue(this) == null && property.GetCustomAttribute<OptionalAttribute>() == null)
                {
                    nullProperties.Add(property.Name);
                }
            }

            return nullProperties.ToArray();
        }

        public static RspData Parse(string rsp)
        {
            var rspData = new RspData();

            using (var reader = new StreamReader(rsp))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string value;
                    if (ConfigHelper.TryParseValue(line, "--define:", out value))
                    {
                        // Only a define equal to "debug" or "release", in any case, sets
                        // Configuration, stored in lower case. For example, "--define:DEBUG" gives
                        // "debug" and "--define:TRACE" is ignored.
                        value = value.ToLowerInvariant();
                        if (value == "debug" || value == "release")
                        {
                            rspData.Configuration = value;
                        }
                    }
                    else if (ConfigHelper.TryParseValue(line, "--temp-output:", out value))
                    {
                        // For single-valued options, a later line overwrites an earlier one.
                        rspData.TemporaryOutputDirectory = value;
                    }
                    else if (ConfigHelper.TryParseValue(line, "--out:", out value))
                    {
                        rspData.Output = value;
                    }
                    else if (ConfigHelper.TryParseValue(line, "--target-framework:", out value))
                    {
                        rspData.TargetFrameworkMoniker = value;
                    }
                    else if (ConfigHelper.TryParseValue(line, "--reference:", out value))
                    {
                        rspData.resolvedReferences.Add(value);
                    }
                    else if (ConfigHelper.TryParseValue(line, "--platform:", out value))
                    {
                        rspData.Platform = value;
                    }
                }
            }

            return rspData;
        }

        sealed class OptionalAttribute : Attribute { }
    }
}
