/*
 * Declares shell COM interfaces for walking the projects that import a shared-assets project and
 * for receiving build-update and solution-load notifications. Each registration method hands back
 * a uint cookie, and the matching unadvise method takes that cookie back, so callers must keep it
 * while they stay subscribed. The event interfaces use PreserveSig, so a managed implementation
 * returns its HRESULT as an int and no exception translation happens. All interfaces are
 * IUnknown-based, so declaration order decides method slots.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell.Interop
{
    [ComImport]
    [TypeIdentifier]
    [Guid("97A31B3B-B37F-43A5-92F4-71E6E63F80F6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsEnumHierarchies
    {
        /// <summary>
        /// The interface is IUnknown-only, so the DispId values do not affect binding here. Calls
        /// reach the indexer getter and Count by slot order, indexer first.
        /// </summary>
        [DispId(0)]
        IVsHierarchy this[[In] int index]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(10)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }


    [ComImport]
    [TypeIdentifier]
    [Guid("ECC3CAB9-FFD8-4ABA-B0D3-25A505CD3B19")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsSharedAssetsProject
    {
        /// <summary>
        /// Returns the collection of importing projects, which callers walk with Count and the
        /// indexer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IVsEnumHierarchies EnumImportingProjects();

        /// <summary>
        /// Registers pEvents for callbacks and returns the cookie that UnadviseEvents later takes
        /// to end them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        uint AdviseEvents(
            [In]
            [MarshalAs(UnmanagedType.Interface)]
            IVsSharedAssetsProjectEvents pEvents);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UnadviseEvents([In] uint cookie);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("389526A8-4344-4A8B-ACDA-1F180058E57F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsSharedAssetsProjectEvents
    {
        /// <summary>
        /// A handler returns 0 (S_OK) for success; any other value goes back to the caller
        /// unchanged as its HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnImportingProjectLoaded(
            [In]
            [MarshalAs(UnmanagedType.Interface)]
            IVsHierarchy pLoadedProject);

        /// <summary>
        /// Receives only a Guid rather than an IVsHierarchy, so the handler must identify the
        /// project by that value alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnImportingProjectRemovedOrUnloaded([In] Guid removedOrUnloadedProjectGuid);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("75D64352-C2F9-4BF8-9C89-57CFE548BF75")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsSolutionBuildManager5
    {
        /// <summary>
        /// Unlike AdviseEvents above, the cookie comes back through an out parameter, and
        /// UnadviseUpdateSolutionEvents4 needs that same value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AdviseUpdateSolutionEvents4(
            [In]
            [MarshalAs(UnmanagedType.Interface)]
            IVsUpdateSolutionEvents4 pIVsUpdateSolutionEvents4,
            out uint pdwCookie);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UnadviseUpdateSolutionEvents4([In] uint dwCookie);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("6ACFF38A-0D6C-4792-B9D2-9469D60A2AD7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsSolutionLoadEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnBeforeOpenSolution(
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string pszSolutionFilename);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnBeforeBackgroundSolutionLoadBegins();

        /// <summary>
        /// A C# handler must assign pfShouldDelayLoadToNextIdle before returning, and that value
        /// travels back to the caller alongside the returned HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle);

        /// <summary>
        /// The same flag is passed to OnAfterLoadProjectBatch, so a handler can pair the before and
        /// after calls for one batch kind.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnBeforeLoadProjectBatch([In] bool fIsBackgroundIdleBatch);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnAfterLoadProjectBatch([In] bool fIsBackgroundIdleBatch);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int OnAfterBackgroundSolutionLoadComplete();
    }
}
