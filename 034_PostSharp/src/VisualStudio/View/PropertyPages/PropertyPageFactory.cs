/*
 * Exposes a .NET property page type to COM by registering this object as that type's class
 * factory, keyed by the type's GUID. RegisterPropertyPage builds and registers a factory. COM then
 * calls CreateInstance for each request, which creates a new page object and returns its
 * IPropertyPage pointer. Dispose revokes the registration using the cookie saved at registration.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// Registers property pages with Visual Studio.
    /// </summary>
    [ThreadAffine]
    public class PropertyPageFactory : IDisposable, IClassFactory
    {
        /// <summary>
        /// Cookie from CoRegisterClassObject; zero means not registered or already revoked.
        /// </summary>
        uint cookie;
        [Reference] private readonly Type propertyPageType;

        // ReSharper disable once InconsistentNaming
        private static readonly Guid iiUnknown = new Guid("{00000000-0000-0000-c000-000000000046}");

        private PropertyPageFactory(Type propertyPageType)
        {
            this.propertyPageType = propertyPageType;
        }

        /// <summary>
        /// Registers a property page. It remains registered until <see cref="Dispose"/> is called.
        /// </summary>
        public static PropertyPageFactory RegisterPropertyPage(Type propertyPageType)
        {
            var factory = new PropertyPageFactory(propertyPageType);
            factory.Register();
            return factory;
        }

        private void Register()
        {
            var clsid = this.propertyPageType.GUID;
            TraceUtility.TraceInformation("Registering property page {0}.", clsid);

            // Multiple-use registration lets this one factory serve every creation request until
            // it is revoked.
            var hr = CoRegisterClassObject(ref clsid, this, 1 /*CLSCTX_INPROC_SERVER*/,
                1 /* REGCLS_MULTIPLEUSE */, out var ck);
            cookie = ck;
            // Any non-zero HRESULT is treated as failure and reported in hexadecimal.
            if (hr != 0)
                throw new Win32Exception($"Cannot register the property page: hr={hr:x}.");
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(
            ref Guid clsid,
            [MarshalAs(UnmanagedType.Interface)] IClassFactory classFactory,
            uint context,
            uint flags,
            out uint cookie);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint cookie);

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        int IClassFactory.CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            int hr;
            // Only IUnknown and IPropertyPage are accepted; pUnkOuter is not consulted, so
            // aggregation is ignored.
            if (riid != iiUnknown && riid != typeof(Microsoft.VisualStudio.OLE.Interop.IPropertyPage).GUID)
            {
                ppvObject = IntPtr.Zero;
                hr = unchecked((int) 0x80004002);
                // Return E_NOINTERFACE if the caller doesn't ask either IUnknown or IPropertyPage
            }
            else
            {
                // Needs a public parameterless constructor on the page type; each request gets a
                // fresh instance.
                object propertyPage = Activator.CreateInstance(this.propertyPageType);
                // The IPropertyPage pointer is returned even when IUnknown was requested, since it
                // also serves as an IUnknown.
                ppvObject = Marshal.GetComInterfaceForObject(propertyPage, typeof(Microsoft.VisualStudio.OLE.Interop.IPropertyPage));
                hr = 0;
            }

            return hr;
        }

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        int IClassFactory.LockServer(bool fLock)
        {
            // Nothing to do
            return 0;
        }

        public void Dispose()
        {
            // The zero check makes repeated Dispose calls revoke only once.
            if (this.cookie != 0)
            {
                CoRevokeClassObject(cookie);
                this.cookie = 0;
            }
        }
    }
}
