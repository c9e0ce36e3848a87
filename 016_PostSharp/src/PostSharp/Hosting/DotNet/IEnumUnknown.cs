/*
 * Declares the standard COM enumerator over IUnknown pointers; Next returns raw interface pointers
 * as IntPtr.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Hosting.DotNet
{
    [ComImport]
    [SuppressUnmanagedCodeSecurity]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [Guid( "00000100-0000-0000-C000-000000000046" )]
    interface IEnumUnknown
    {
        int Next( int celt, out IntPtr rgelt, out int pceltFetched );
        int Skip( int celt );
        int Reset();
        int Clone( out IEnumUnknown ppenum );
    }
}
