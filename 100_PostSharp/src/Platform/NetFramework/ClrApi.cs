/*
 * Declares native interop types: a struct of two unsigned 32-bit fields pairing a field row id
 * with an offset, and the COM interface IClrMetaHost, whose methods hand back raw HRESULT codes
 * instead of throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Platform.NetFramework
{
    internal struct COR_FIELD_OFFSET
    {
        public uint ridOfField;
        public uint ulOffset;
    }

    /// <summary>
    /// Imported as a COM interface derived from IUnknown and identified by the Guid below. Calls
    /// are dispatched by vtable slot, so the methods must stay in their declared order.
    /// </summary>
    [ComImport,
     InterfaceType( ComInterfaceType.InterfaceIsIUnknown ),
     Guid( "D332DB9E-B9B3-4125-8207-A14884F53216" ),
     SuppressUnmanagedCodeSecurity]
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IClrMetaHost
    {
        /// <summary>
        /// PreserveSig makes each method return the HRESULT as an int rather than raising an
        /// exception on failure, so every caller has to check the returned value itself.
        /// </summary>
        [PreserveSig]
        int GetRuntime( [In, MarshalAs( UnmanagedType.LPWStr )] string version, [In, MarshalAs( UnmanagedType.LPStruct )] Guid riid, [MarshalAs( UnmanagedType.Interface )] out object runtime );

        /// <summary>
        /// The StringBuilder receives the version text, and bufferLength is marshalled in both
        /// directions as an unsigned 32-bit value.
        /// </summary>
        [PreserveSig]
        int GetVersionFromFile( [In, MarshalAs( UnmanagedType.LPWStr )] string filePath,
                                [Out, MarshalAs( UnmanagedType.LPWStr )] StringBuilder buffer, [In, Out, MarshalAs( UnmanagedType.U4 )] ref int bufferLength );

        [PreserveSig]
        int EnumerateInstalledRuntimes( [MarshalAs( UnmanagedType.Interface )] out IEnumUnknown enumerator );

        [PreserveSig]
        int EnumerateLoadedRuntimes( [In] IntPtr hndProcess, [MarshalAs( UnmanagedType.Interface )] out IEnumUnknown enumerator );

        [PreserveSig]
        int RequestRuntimeLoadedNotification( [In] IntPtr pCallbackFunction );

        [PreserveSig]
        int QueryLegacyV2RuntimeBinding( [In] ref Guid interfaceId, [MarshalAs( UnmanagedType.Interface )] out object unk );

        [PreserveSig]
        int ExitProcess( [In, MarshalAs( UnmanagedType.U4 )] int exitCode );
    }
}
