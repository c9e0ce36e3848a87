/*
 * Exposes a PdbMethod's using-group counts and its namespace and module forward tokens as custom
 * debugging information. CloseMethod takes the same three kinds of values.
 */
using System;
using System.Linq;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbScopeImportReferences : CustomDebuggingInformation
	{
		private PdbMethod method;

		/// <summary>
		/// These properties read from the method on every access, so later changes to the PdbMethod
		/// show through.
		/// </summary>
		public int[] NamespaceReferenceGroups { get { return this.method.UsingGroups; } }
		public MetadataToken NamespaceForwardMethodToken { get { return this.method.NamespaceForwardMethodToken; } }
		public MetadataToken ModuleForwardModuleToken { get { return this.method.ModuleForwardMethodToken; } }

        public PdbScopeImportReferences(PdbMethod method)
		{
			this.method = method;
		}

		public override string ToString()
		{
            // Doubled braces print literal braces. When there are no using groups (null), the list
            // prints as "[]".
            return String.Format("{{PdbScopeImportReferences NamespaceForwardMethodToken={0}, ModuleForwardModuleToken={1}, UsingGroups=[{2}] }}",
                this.NamespaceForwardMethodToken,
                this.ModuleForwardModuleToken,
                this.NamespaceReferenceGroups == null ? "" : string.Join(", ", this.NamespaceReferenceGroups));
		}
	}
}
