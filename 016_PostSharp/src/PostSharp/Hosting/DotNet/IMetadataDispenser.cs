/*
 * Declares the COM entry point for metadata scopes: DefineScope creates an empty one, OpenScope
 * reads a file and OpenScopeOnMemory reads a memory buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Hosting.DotNet
{
    [ComImport]
    [SuppressUnmanagedCodeSecurity]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown)]
    [Guid( "B81FF171-20F3-11d2-8DCC-00A0C9B09C19" )]
    interface IMetadataDispenser
    {
        int DefineScope( 
            ref Guid rclsid,
            int dwCreateFlags,
            ref Guid riid,
            out IntPtr ppIUnk );

        /// <summary>
        /// riid picks the metadata interface returned through ppIUnk as a raw pointer that the
        /// caller must wrap and release.
        /// </summary>
        int OpenScope(
            [MarshalAs( UnmanagedType.LPWStr )] string szScope,
            int dwOpenFlags,
            ref Guid riid,
            out IntPtr ppIUnk );

        int OpenScopeOnMemory(
            IntPtr pData,
            uint cbData,
            int dwOpenFlags,
            ref Guid riid,
            out IntPtr ppIUnk );
    }
}
