/*
 * Declares the standard COM class factory interface, so that managed code can call a COM factory
 * to create instances and lock its server.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.Design;
using Microsoft.Win32;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    #region IClassFactory
    [Guid("00000001-0000-0000-C000-000000000046"), ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig makes each method return the raw HRESULT as an int instead of throwing on
        /// failure, so callers must check the result themselves.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int LockServer(bool fLock);
    }

    #endregion
}
