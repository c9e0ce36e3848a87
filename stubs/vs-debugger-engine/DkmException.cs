// Stands in for Microsoft.VisualStudio.Debugger.DkmException and DkmExceptionCode of the IDE debugger's engine API
// (Concord, not served): the engine's failures, with the codes the extension tests for. Only what the code uses.
using System;

namespace Microsoft.VisualStudio.Debugger
{
    public enum DkmExceptionCode
    {
        E_FAIL,
        E_DBG_CONNECT_SERVERDIED,
        E_CLRDBG_CURRENTLY_IN_MANAGED_HELPER_THREAD,
        E_XAPI_DATA_ITEM_ALREADY_EXISTS
    }

    public partial class DkmException : Exception
    {
        public DkmException( DkmExceptionCode code ) : base( code.ToString() )
        {
            this.Code = code;
        }

        public DkmExceptionCode Code { get; }
    }
}
