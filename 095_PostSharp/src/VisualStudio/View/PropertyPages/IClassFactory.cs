/*
 * Managed declaration of COM IClassFactory, bound by its IID; member order must match its vtable.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// COM class factory interface.
    /// </summary>
    [ComImport]
    [Guid( "00000001-0000-0000-C000-000000000046" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig hands back raw HRESULTs instead of throwing on failure.
        /// </summary>
        [PreserveSig]
        int CreateInstance( IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject );

        [PreserveSig]
        int LockServer( bool fLock );
    }
}
