/*
 * Declares the notification interface the native side calls when a job finishes transferring,
 * fails, or is modified; a managed class implementing it receives those calls. Declaration order
 * fixes the vtable slots after IUnknown, so the three methods must keep this order and these
 * signatures.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    [ComImport]
    [Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void JobTransferred([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void JobError([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob, [In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyError pError);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void JobModification([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob, [In] uint dwReserved);
    }
}
