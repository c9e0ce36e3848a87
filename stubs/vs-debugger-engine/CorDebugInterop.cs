// CorDebug's COM interfaces (cordebug.h; the IDE debugger's CorDebug interop, Microsoft.VisualStudio.CorDebugInterop, is
// not served) that the debugger extension's engine wrappers, value wrappers (CorDebug/) and async stack walk call: plain
// interfaces, only the members called, with their real parameters (HRESULT results); not COM imports. The runtime's
// debugging API implements them.
using System;

namespace Microsoft.VisualStudio.CorDebugInterop
{
    /// <summary>
    /// Declared as a plain interface, without the ComImport and Guid attributes of the real
    /// CorDebug interop, so casting an object to it or to a derived interface is an ordinary .NET
    /// cast that finds only interfaces the object's class implements.
    /// </summary>
    public interface ICorDebugProcess
    {
        int EnumerateAppDomains( out ICorDebugAppDomainEnum ppAppDomains );
    }

    public interface ICorDebugThread
    {
        int GetAppDomain( out ICorDebugAppDomain ppAppDomain );
    }

    public interface ICorDebugAppDomain
    {
        int GetID( out uint pId );

        int EnumerateAssemblies( out ICorDebugAssemblyEnum ppAssemblies );
    }

    public interface ICorDebugAssembly
    {
        int EnumerateModules( out ICorDebugModuleEnum ppModules );
    }

    public interface ICorDebugModule
    {
        int GetName( uint cchName, out uint pcchName, char[] szName );

        int GetClassFromToken( uint typeDef, out ICorDebugClass ppClass );
    }

    public interface ICorDebugClass
    {
        int GetModule( out ICorDebugModule pModule );

        int GetToken( out uint pTypeDef );

        int GetStaticFieldValue( uint fieldDef, ICorDebugFrame pFrame, out ICorDebugValue ppValue );
    }

    /// <summary>
    /// Empty in this stub, unlike the real ICorDebugFrame, which has members such as GetFunction
    /// and GetChain; code can only pass it on or cast it to ICorDebugILFrame.
    /// </summary>
    public interface ICorDebugFrame
    {
    }

    public interface ICorDebugILFrame : ICorDebugFrame
    {
        int EnumerateArguments( out ICorDebugValueEnum ppValueEnum );

        int GetArgument( uint dwIndex, out ICorDebugValue ppValue );
    }

    public interface ICorDebugValueEnum
    {
        int GetCount( out uint pcelt );
    }

    public interface ICorDebugAppDomainEnum
    {
        int Next( uint celt, ICorDebugAppDomain[] values, out uint pceltFetched );
    }

    public interface ICorDebugAssemblyEnum
    {
        int Next( uint celt, ICorDebugAssembly[] values, out uint pceltFetched );
    }

    public interface ICorDebugModuleEnum
    {
        int Next( uint celt, ICorDebugModule[] values, out uint pceltFetched );
    }

    public interface ICorDebugValue
    {
        int GetSize( out uint pSize );

        int GetAddress( out ulong pAddress );
    }

    public interface ICorDebugObjectValue : ICorDebugValue
    {
        int GetClass( out ICorDebugClass ppClass );

        int GetFieldValue( ICorDebugClass pClass, uint fieldDef, out ICorDebugValue ppValue );
    }

    public interface ICorDebugReferenceValue : ICorDebugValue
    {
        int IsNull( out int pbNull );

        int Dereference( out ICorDebugValue ppValue );
    }

    public interface ICorDebugGenericValue : ICorDebugValue
    {
        int GetValue( IntPtr pTo );

        int SetValue( IntPtr pFrom );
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
