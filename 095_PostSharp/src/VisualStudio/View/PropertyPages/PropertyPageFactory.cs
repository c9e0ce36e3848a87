/*
 * Registers a property-page type with COM so it can be created through this factory: the
 * constructor registers it under the type's GUID and keeps the cookie, CreateInstance builds a new
 * page for each request, and Dispose revokes the registration.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    
    public class PropertyPageFactory : IDisposable, IClassFactory
    {
        /// <summary>
        /// Cookie from CoRegisterClassObject; zero means not registered or already revoked.
        /// </summary>
        private uint cookie;
        [Reference] private readonly Type type;
        private static readonly Guid iiUnknown = new Guid("{00000000-0000-0000-c000-000000000046}");

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid clsid,
                                                     [MarshalAs(UnmanagedType.Interface)]IClassFactory classFactory, 
                     uint context, uint flags, out uint cookie);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint cookie);

        /// <summary>
        /// Only IUnknown and IPropertyPage requests are served, and both get the IPropertyPage
        /// pointer of a new instance of the stored type.
        /// </summary>
        int IClassFactory.CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            // guids we can handle
            if (riid != iiUnknown && riid != typeof(IPropertyPage).GUID)
            {
                ppvObject = IntPtr.Zero;
                return VSConstants.E_NOINTERFACE;
            }

            // create instance
            object ppage = Activator.CreateInstance(this.type);
            ppvObject = Marshal.GetComInterfaceForObject(ppage, typeof(IPropertyPage));

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Lock requests succeed without any counting.
        /// </summary>
        int IClassFactory.LockServer(bool fLock)
        {
            return VSConstants.S_OK;
        }

        protected PropertyPageFactory(Type type)
        {
            this.type = type;

            Guid clsid = type.GUID;

            TraceUtility.TraceInformation("Registering property page {0}.", clsid);

            uint cook;
            // Context 1 is an in-process server and flag 1 allows multiple use, so one
            // registration serves many CreateInstance calls.
            int res = CoRegisterClassObject(ref clsid, this, 1, 1, out cook);
            this.cookie = cook;
            if (res != VSConstants.S_OK)
                throw new System.ComponentModel.Win32Exception(String.Format("Cannot register the property page: hr={0:x}.", res));
        }

    

        public void Dispose()
        {
            // Zeroing the cookie afterwards keeps a second Dispose from revoking again.
            if (this.cookie != 0)
            {
                CoRevokeClassObject(this.cookie);
                this.cookie = 0;
            }
        }
    }
}
