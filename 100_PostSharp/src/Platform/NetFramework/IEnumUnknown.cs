/*
 * Declares the standard COM enumerator over IUnknown pointers, used to step through a collection
 * of native objects.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Platform.NetFramework
{
    [ComImport]
    [Guid( "00000100-0000-0000-C000-000000000046" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [SuppressUnmanagedCodeSecurity]
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IEnumUnknown
    {
        /// <summary>
        /// Each pointer in rgelt is a raw reference that the receiver owns and must release.
        /// </summary>
        int Next( int celt, out nint rgelt, out int pceltFetched );
        int Skip( int celt );
        int Reset();
        int Clone( out IEnumUnknown ppenum );
    }
}
