/*
 * Declares the COM class factory interface for interop, with CreateInstance and LockServer.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;
using System.Runtime.InteropServices;
using EnvDte = EnvDTE;
using Imaging = System.Windows.Media.Imaging;

namespace PostSharp.VisualStudio.View.PropertyPages;

#region helper COM interop definition 

/// <summary>
/// The Guid is the interface identifier COM matches on, and InterfaceIsIUnknown means method order
/// must follow the native vtable.
/// </summary>
[ComImport, Guid("00000001-0000-0000-C000-000000000046"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IClassFactory
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it;
    /// ppvObject is a raw pointer the caller then owns.
    /// </summary>
    [PreserveSig]
    int CreateInstance(
        IntPtr pUnkOuter,
        ref Guid riid,
        out IntPtr ppvObject);

    [PreserveSig]
    int LockServer(bool fLock);
}

#endregion
