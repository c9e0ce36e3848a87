/*
 * Declares the COM metadata dispenser, which creates a metadata scope or opens one from a file
 * path or memory block, returning the interface chosen by riid as a raw pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Platform.NetFramework
{
    [ComImport]
    [Guid( "B81FF171-20F3-11d2-8DCC-00A0C9B09C19" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [SuppressUnmanagedCodeSecurity]
    internal interface IMetadataDispenser
    {
        int DefineScope( ref Guid rclsid, int dwCreateFlags, ref Guid riid, out nint ppIUnk );
        int OpenScope( [MarshalAs( UnmanagedType.LPWStr )] string szScope, int dwOpenFlags, ref Guid riid, out nint ppIUnk );
        /// <summary>
        /// A managed array passed as pData must be pinned for the call.
        /// </summary>
        int OpenScopeOnMemory( nint pData, uint cbData, int dwOpenFlags, ref Guid riid, out nint ppIUnk );
    }
}
