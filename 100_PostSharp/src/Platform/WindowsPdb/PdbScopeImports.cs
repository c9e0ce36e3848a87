/*
 * Presents a PdbScope's namespace imports as custom debugging information.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using System.Linq;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbScopeImports : CustomDebuggingInformation
    {
        private readonly PdbScope scope;

        /// <summary>
        /// A lazy projection: it enumerates the scope's current Namespaces each time it is read.
        /// </summary>
        public IEnumerable<string> NamespaceReferences => this.scope.Namespaces.Select(x => x.Name);

        public PdbScopeImports(PdbScope scope)
        {
            this.scope = scope;
        }
    }
}
