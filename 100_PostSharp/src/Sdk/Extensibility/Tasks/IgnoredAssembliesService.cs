/*
 * Decides whether an assembly is ignored, first by its name and then by its public key token.
 * Initialize seeds a case-insensitive name dictionary with true for every name in the
 * IgnoredAssemblies project property. IsIgnored consults that dictionary, and on a miss checks the
 * token against a fixed set, caching the result under the name. Later calls with the same name
 * never repeat the token check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Platform.Analysis;
using PostSharp.Platform.Utilities;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// A service exposing the list of assemblies ignored by PostSharp
    /// (IgnoredAssemblies build directive). This service instance if local
    /// to a Project, not to a Module.
    /// </summary>
    internal sealed class IgnoredAssembliesService : Service, IIgnoredAssembliesService
    {
        /// <summary>
        /// Holds both configured names (true) and cached answers (false or true). OrdinalIgnoreCase
        /// means "Foo" and "foo" share one entry.
        /// </summary>
        readonly Dictionary<string,bool> ignoredAssemblyNames = new Dictionary<string, bool>(4,StringComparer.OrdinalIgnoreCase);
        readonly Set<string> ignoredAssemblyPublicKeyTokens = new Set<string>
                                                                  {
                                                                      "b77a5c561934e089",
                                                                      "b03f5f7f11d50a3a",
                                                                      "31bf3856ad364e35",
                                                                      "89845dcd8080cc91",
                                                                      "6d5c3888ef60e27d",
                                                                  };

        public bool IsIgnored( IAssemblyName assemblyName )
        {
            bool isIgnored;
            // A cached or configured answer wins, even over the public key token.
            if (ignoredAssemblyNames.TryGetValue(assemblyName.Name, out isIgnored))
                return isIgnored;
            
            byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
            // An assembly without a public key token is never ignored by token. Otherwise the
            // token bytes are formatted as a hex string and looked up in the fixed set.
            if (publicKeyToken != null && ignoredAssemblyPublicKeyTokens.Contains(HexHelper.FormatBytes(publicKeyToken, "null")))
                isIgnored = true;
            else
                isIgnored = false;
            
            // The name was absent from the lookup above, so Add records this answer for later
            // calls.
            ignoredAssemblyNames.Add(assemblyName.Name, isIgnored);

            return isIgnored;
        }

        protected override void Initialize()
        {
            string ignoredAssemblyProperty = this.Project.Evaluate("{$IgnoredAssemblies}");

            if ( !string.IsNullOrEmpty( ignoredAssemblyProperty ) )
            {
                // Names may be separated by commas, semicolons or spaces. Adjacent separators
                // produce empty entries, e.g. "A; B" gives "A", "" and "B".
                string[] ignoredAssemblies = ignoredAssemblyProperty.Split( new[] {',',';',' '} ); 
                foreach (string ignoredAssemblyName in ignoredAssemblies)
                {
                    // The indexer is used, so a name listed twice just sets the same entry again.
                    ignoredAssemblyNames[ignoredAssemblyName] = true;
                }
            }
        }
    }
}
