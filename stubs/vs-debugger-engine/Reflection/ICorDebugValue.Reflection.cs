// CorDebug's value interfaces (cordebug.h; the IDE debugger's CorDebug interop is not served) that 093's value wrappers
// (CorDebug/) call, beside the process and thread interfaces in DkmClr.cs: plain interfaces, only the members called,
// with their real parameters (HRESULT results); not COM imports. The runtime's debugging API implements them.
namespace Microsoft.VisualStudio.CorDebugInterop
{
    public partial interface ICorDebugValue
    {
    }

    public partial interface ICorDebugObjectValue : ICorDebugValue
    {
    }

    public interface ICorDebugArrayValue : ICorDebugValue
    {
        int GetCount( out uint pnCount );

        int GetElementAtPosition( uint nPosition, out ICorDebugValue ppValue );
    }

    public interface ICorDebugBoxValue : ICorDebugValue
    {
        int GetObject( out ICorDebugObjectValue ppObject );
    }
}
