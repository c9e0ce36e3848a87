/*
 * Declares the BITS COM interfaces and structures through which managed code creates a download
 * job, adds files, reads its state, progress, times and errors, and finishes or cancels it. Jobs
 * come from the manager's CreateJob or GetJob, or one by one from the EnumJobs enumerator.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Declarations of the Windows Background Intelligent Transfer Service (BITS) COM API that 121's interop files
// (BackgroundCopyManagerClass, IBackgroundCopyCallback, IBackgroundCopyError) name and no part declares, in the
// same namespace. Methods are in the order of the native vtables (bits.h); an interface is declared up to the last
// slot that the code calls.
namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    /// <summary>
    /// The CoClass link lets code write new BackgroundCopyManager() to create
    /// BackgroundCopyManagerClass, and the shared GUID makes the object usable as
    /// IBackgroundCopyManager.
    /// </summary>
    [ComImport]
    [Guid( "5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C" )]
    [CoClass( typeof(BackgroundCopyManagerClass) )]
    public interface BackgroundCopyManager : IBackgroundCopyManager
    {
    }

    [ComImport]
    [Guid( "5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IBackgroundCopyManager
    {
        /// <summary>
        /// Each method returns void without PreserveSig, so a failing HRESULT reaches the caller as
        /// a COMException.
        /// </summary>
        void CreateJob( [In, MarshalAs( UnmanagedType.LPWStr )] string displayName, [In] BG_JOB_TYPE type, out GUID pJobId,
                        [MarshalAs( UnmanagedType.Interface )] out IBackgroundCopyJob ppJob );

        void GetJob( [In] ref GUID jobID, [MarshalAs( UnmanagedType.Interface )] out IBackgroundCopyJob ppJob );

        void EnumJobs( [In] EnumJobFlags dwFlags, [MarshalAs( UnmanagedType.Interface )] out IEnumBackgroundCopyJobs ppenum );

        void GetErrorDescription( [In, MarshalAs( UnmanagedType.Error )] int hResult, [In] uint languageId,
                                  [MarshalAs( UnmanagedType.LPWStr )] out string pErrorDescription );
    }

    [ComImport]
    [Guid( "1AF4F612-3B71-466F-8F58-7B6F73AC57AD" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IEnumBackgroundCopyJobs
    {
        /// <summary>
        /// Only one job fits in rgelt, so a call fetches at most one, and pceltFetched comes back 0
        /// once the jobs run out.
        /// </summary>
        void Next( [In] uint celt, [MarshalAs( UnmanagedType.Interface )] out IBackgroundCopyJob rgelt, [In, Out] ref uint pceltFetched );

        void Skip( [In] uint celt );

        void Reset();

        void Clone( [MarshalAs( UnmanagedType.Interface )] out IEnumBackgroundCopyJobs ppenum );

        void GetCount( out uint puCount );
    }

    [ComImport]
    [Guid( "37668D37-507E-4160-9316-26306D150B12" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IBackgroundCopyJob
    {
        /// <summary>
        /// pFileSet points to an unmanaged array of cFileCount file entries that the caller lays
        /// out and keeps alive during the call.
        /// </summary>
        void AddFileSet( [In] uint cFileCount, [In] IntPtr pFileSet );

        void AddFile( [In, MarshalAs( UnmanagedType.LPWStr )] string remoteUrl, [In, MarshalAs( UnmanagedType.LPWStr )] string localName );

        void EnumFiles( [MarshalAs( UnmanagedType.IUnknown )] out object pEnum );

        void Suspend();

        /// <summary>
        /// A new job stays suspended until Resume, so files are added first; Complete or Cancel
        /// then ends it.
        /// </summary>
        void Resume();

        void Cancel();

        void Complete();

        void GetId( out GUID pVal );

        void GetType( out BG_JOB_TYPE pVal );

        void GetProgress( out _BG_JOB_PROGRESS pVal );

        void GetTimes( out _BG_JOB_TIMES pVal );

        void GetState( out BG_JOB_STATE pVal );

        void GetError( [MarshalAs( UnmanagedType.Interface )] out IBackgroundCopyError ppError );

        void GetOwner( [MarshalAs( UnmanagedType.LPWStr )] out string pVal );

        void SetDisplayName( [In, MarshalAs( UnmanagedType.LPWStr )] string val );

        void GetDisplayName( [MarshalAs( UnmanagedType.LPWStr )] out string pVal );
    }

    [ComImport]
    [Guid( "01B7BD23-FB88-4A77-8490-5891D3E4653A" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IBackgroundCopyFile
    {
        void GetRemoteName( [MarshalAs( UnmanagedType.LPWStr )] out string pVal );

        void GetLocalName( [MarshalAs( UnmanagedType.LPWStr )] out string pVal );
    }

    [StructLayout( LayoutKind.Sequential, Pack = 4 )]
    public struct _FILETIME
    {
        /// <summary>
        /// The halves form one 64-bit count: high 1 and low 0 give 4294967296, the value
        /// DateTime.FromFileTime takes.
        /// </summary>
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    [StructLayout( LayoutKind.Sequential, Pack = 4 )]
    public struct _BG_JOB_TIMES
    {
        /// <summary>
        /// With only uint fields, Pack 4 adds no padding, so three 8-byte times take 24 bytes.
        /// </summary>
        public _FILETIME CreationTime;
        public _FILETIME ModificationTime;
        public _FILETIME TransferCompletionTime;
    }

    [StructLayout( LayoutKind.Sequential, Pack = 8 )]
    public struct _BG_JOB_PROGRESS
    {
        /// <summary>
        /// Two ulongs then two uints lay out as 24 bytes without padding.
        /// </summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }
}
