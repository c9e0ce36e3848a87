/*
 * Gets the strong-name COM interface from the current runtime and exposes it through one shared
 * StrongNameApiBase instance. The lookup runs while a PlatformLock is held. A failing HRESULT is
 * thrown as an exception. The returned IUnknown pointer is wrapped as an IClrStrongName.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace PostSharp.Hosting.DotNet
{
    [Obfuscation(Exclude = true, ApplyToMembers=true)]
    internal class DotNet40StrongNameApi : StrongNameApiBase
    {
        private DotNet40StrongNameApi()
            : base(GetClrStrongName())
        {
        }

        static IClrStrongName GetClrStrongName()
        {
            using (new PlatformLock())
            {
                Guid clsid = new Guid(0xB79B0ACD, 0xF5CD, 0x409b, 0xB5, 0xA5, 0xA1, 0x62, 0x44, 0x61, 0x0B, 0x92);
                Guid iid = typeof(IClrStrongName).GUID;

                IntPtr ppObject;
                // Asks the current runtime for the object named by clsid, exposed through the
                // interface identified by IClrStrongName's GUID.
                int hr = ClrRuntimeFactory.GetCurrent().GetInterface(ref clsid, ref iid, out ppObject);

                if (hr != 0)
                    Marshal.ThrowExceptionForHR(hr);

                // Wraps the raw pointer in a runtime callable wrapper, so later calls go through
                // COM interop.
                return (IClrStrongName)Marshal.GetObjectForIUnknown(ppObject);
            }
        }

        [Obfuscation(Exclude = true)]
        public static readonly DotNet40StrongNameApi Instance = new DotNet40StrongNameApi();
    }
}
