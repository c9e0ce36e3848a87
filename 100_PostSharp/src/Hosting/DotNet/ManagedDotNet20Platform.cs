/*
 * Describes the managed .NET 2.0 platform. It gives the base class the address of the
 * GetCLRIdentityManager function, looked up through mscoree while the platform lock is held, and
 * it names the platform by process bitness.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;

namespace PostSharp.Hosting.DotNet
{
    [Obfuscation(Exclude = true)]
    [SuppressUnmanagedCodeSecurity]
    internal class ManagedDotNet20Platform : ManagedPlatformBase
    {
        #region Properties
        public ManagedDotNet20Platform()
            : base(GetGetClrIdentityManagerProc())
        {
        }

        [DllImport("mscoree.dll", EntryPoint = "GetRealProcAddress")]
        static extern int GetRealProcAddress([MarshalAs(UnmanagedType.LPStr)] string proc, out IntPtr ppv);

        [Obfuscation(Exclude = true)]
        internal static IntPtr GetGetClrIdentityManagerProc()
        {
            using (new PlatformLock())
            {
                IntPtr proc;
                // Any non-zero HRESULT is raised as an exception, so the base constructor never
                // receives an unresolved address.
                int hr = GetRealProcAddress("GetCLRIdentityManager", out proc);

                if (hr != 0)
                    Marshal.ThrowExceptionForHR(hr);

                return proc;
            }
        }

        public override string Name
        {
            get
            {
                // A 4-byte pointer means a 32-bit process and an 8-byte pointer means a 64-bit
                // one; any other size throws SystemException.
                switch (IntPtr.Size)
                {
                    case 4:
                        return "2.0-x86";

                    case 8:
                        return "2.0-x64";

                    default:
                        throw new SystemException();
                }
            }
        }
        #endregion

        /// <summary>
        /// Pairs this platform with the .NET 2.0 strong-name API singleton.
        /// </summary>
        internal override StrongNameApi StrongNameApi
        {
            get { return DotNet20StrongNameApi.Instance; }
        }
    }
}
