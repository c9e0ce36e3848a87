/*
 * Declares COM interfaces for enumerating setup instances and reading their details. An enumerator
 * hands out ISetupInstance objects in batches. Casting one to ISetupInstance2 reaches path,
 * version, package and engine queries, and that cast succeeds only if the object answers
 * QueryInterface for ISetupInstance2. ISetupInstanceCatalog and ISetupPropertyStore expose
 * properties as names and variant values. All interfaces are IUnknown-only, so calls bind by slot
 * position rather than by name.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Setup.Configuration
{
    [ComImport]
    [TypeIdentifier]
    [Guid("6380BCFF-41D3-4B2E-8B2E-BF8A6810C848")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSetupInstances
    {
        /// <summary>
        /// Fills rgelt with up to celt instances and reports the actual count in pceltFetched, so
        /// rgelt needs room for celt entries. The method is not PreserveSig, so a success HRESULT
        /// such as S_FALSE is discarded and only failures throw. A loop should therefore stop when
        /// pceltFetched comes back 0, for example by asking for 1 each time.
        /// </summary>
        void Next(
            [In]
            [MarshalAs(UnmanagedType.U4)]
            int celt,
            [Out]
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface)]
            ISetupInstance[] rgelt,
            [MarshalAs(UnmanagedType.U4)]
            out int pceltFetched);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("B41463C3-8866-43B5-BC33-2B0676F7F42E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupInstance
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationName();
    }

    /// <summary>
    /// The runtime builds this interface's method table from its own declarations only, so the base
    /// GetInstallationName is redeclared with new at its position. Moving any method here would
    /// shift every later call onto the wrong native slot.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("89143C9A-05AF-49B0-B717-72E218A2185C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupInstance2 : ISetupInstance
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstanceId();

        [return: MarshalAs(UnmanagedType.BStr)]
        new string GetInstallationName();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationPath();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstallationVersion();

        /// <summary>
        /// lcid is marshalled as an unsigned 32-bit value and defaults to 0 when the caller omits
        /// it; GetDescription below follows the same rule.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDisplayName(
            [In]
            [MarshalAs(UnmanagedType.U4)]
            int lcid = 0);

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription(
            [In]
            [MarshalAs(UnmanagedType.U4)]
            int lcid = 0);

        /// <summary>
        /// The SAFEARRAY of IUnknown pointers comes back as a managed array of
        /// ISetupPackageReference wrappers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]
        ISetupPackageReference[] GetPackages();

        ISetupPackageReference GetProduct();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetEnginePath();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("9AD8E40F-39A2-40F1-BF64-0A6C50DD9EEB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupInstanceCatalog
    {
        ISetupPropertyStore GetCatalogInfo();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("DA8D8A16-B2B6-4487-A2F1-594CCCCD6BF5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupPackageReference
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetId();

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVersion();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("c601c175-a3be-44bc-91f6-4568d230fc83")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISetupPropertyStore
    {
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
        string[] GetNames();

        /// <summary>
        /// The name is sent as a null-terminated UTF-16 string rather than a BSTR, and the VARIANT
        /// result is returned as a boxed object.
        /// </summary>
        object GetValue([In] [MarshalAs(UnmanagedType.LPWStr)] string pwszName);
    }
}
