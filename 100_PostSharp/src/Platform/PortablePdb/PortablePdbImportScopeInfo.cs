/*
 * Wraps an import scope as custom debugging information, so it can be attached wherever such
 * information is accepted.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    internal class PortablePdbImportScopeInfo : CustomDebuggingInformation
    {
        public PortablePdbImportScopeInfo( PortablePdbImportScope importScope )
        {
            this.ImportScope = importScope;
        }

        public PortablePdbImportScope ImportScope { get; }
    }
}
