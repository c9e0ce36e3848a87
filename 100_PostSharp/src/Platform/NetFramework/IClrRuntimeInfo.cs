/*
 * Declares the managed face of a COM interface through which a runtime object reports its version
 * string, install directory and load or start state, and hands out loaded libraries, exported
 * procedures and further interfaces. Because the interface derives from IUnknown, its methods map
 * to vtable slots in declaration order, so members must not be reordered, added or removed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace PostSharp.Platform.NetFramework
{
    [ComImport]
    [Guid( "BD39D1D2-BA2F-486a-89B0-B4B0CB466891" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [SuppressUnmanagedCodeSecurity]
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IClrRuntimeInfo
    {
        /// <summary>
        /// Text results go into the caller's StringBuilder, whose capacity sets the size of the
        /// wide-character buffer passed to native code; pcchBuffer receives a character count.
        /// </summary>
        int GetVersionString( [MarshalAs( UnmanagedType.LPWStr )] StringBuilder pwzBuffer, out int pcchBuffer );
        int GetRuntimeDirectory( [MarshalAs( UnmanagedType.LPWStr )] StringBuilder pwzBuffer, out int pcchBuffer );
        int IsLoaded( nint hndProcess, out bool pbLoaded );
        int LoadErrorString( int iResourceID, [MarshalAs( UnmanagedType.LPWStr )] StringBuilder pwzBuffer, out int pcchBuffer, int iLocaleID );
        int LoadLibrary( [MarshalAs( UnmanagedType.LPWStr )] string pwzDllName, out nint phndModule );
        int GetProcAddress( [MarshalAs( UnmanagedType.LPStr )] string pszProcName, out nint ppProc );
        int GetInterface( ref Guid rclsid, ref Guid riid, out nint ppUnk );
        int IsLoadable( out bool pbLoadable );
        int SetDefaultStartupFlags( int dwStartupFlags, [MarshalAs( UnmanagedType.LPWStr )] string pwzHostConfigFile );
        int GetDefaultStartupFlags( out int pdwStartupFlags, [MarshalAs( UnmanagedType.LPWStr )] StringBuilder pwzHostConfigFile, out int pcchHostConfigFile );
        int BindAsLegacyV2Runtime();
        int IsStarted( out bool pbStarted, out int pdwStartupFlags );
    }
}
