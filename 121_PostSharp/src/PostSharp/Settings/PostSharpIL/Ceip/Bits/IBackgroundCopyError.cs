/*
 * Declares the COM interface describing a failed transfer: the stage where it failed, its error
 * code, the file involved, the protocol, and text descriptions in a chosen language. Declaration
 * order fixes the vtable slots, so methods must not be reordered. String outputs are wide strings
 * the marshaller copies into managed strings.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    [ComImport]
    [Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyError
    {
        /// <summary>
        /// pCode is the transfer's own error code returned as data; a failure of this call itself
        /// throws instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetError([ComAliasName("BackgroundCopyManager.BG_ERROR_CONTEXT")] out BG_ERROR_CONTEXT pContext, [MarshalAs(UnmanagedType.Error)] out int pCode);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetFile([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile pVal);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetErrorDescription([In] uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetErrorContextDescription([In] uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetProtocol([MarshalAs(UnmanagedType.LPWStr)] out string pProtocol);
    }
}
