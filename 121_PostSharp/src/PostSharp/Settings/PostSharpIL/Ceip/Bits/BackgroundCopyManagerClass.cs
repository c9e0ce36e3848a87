/*
 * Declares the COM class that creates, finds and enumerates background copy jobs and turns
 * HRESULTs into text. The runtime creates the native object from the class GUID, and each extern
 * InternalCall method is dispatched to the native implementation with arguments marshalled as
 * their attributes say. Jobs come back as IBackgroundCopyJob objects, whose failures are read
 * through IBackgroundCopyError.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    [ComImport]
    [Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class BackgroundCopyManagerClass : BackgroundCopyManager, PostSharp.Settings.PostSharpIL.Ceip.Bits.IBackgroundCopyManager
    {
        /// <summary>
        /// Returns two results: the new job's id, filled into the sequential GUID struct, and the
        /// job interface itself; the display name is passed as a wide string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void CreateJob([In] [MarshalAs(UnmanagedType.LPWStr)] string displayName, [In] [ComAliasName("BackgroundCopyManager.BG_JOB_TYPE")] BG_JOB_TYPE type, [ComAliasName("BackgroundCopyManager.GUID")] out PostSharp.Settings.PostSharpIL.Ceip.Bits.GUID pJobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void EnumJobs([In] EnumJobFlags dwFlags, [MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyJobs ppenum);

        /// <summary>
        /// Looks up text for an HRESULT in the given language; a failing call surfaces as a
        /// COMException because PreserveSig is not set.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void GetErrorDescription([In] [MarshalAs(UnmanagedType.Error)] int hResult, [In] uint languageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);

        /// <summary>
        /// jobID is passed by reference so the native side reads the struct in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void GetJob([In] [ComAliasName("BackgroundCopyManager.GUID")] ref GUID jobID, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
    }
}
