/*
 * Describes the managed .NET 4.0 platform. The identity-manager function address comes from
 * ClrRuntimeFactory, the name follows the process bitness the same way as on 2.0, and strong
 * naming goes through the .NET 4.0 API singleton.
 */
using System;
using System.Reflection;

namespace PostSharp.Hosting.DotNet
{
    [Obfuscation(Exclude = true)]
    internal class ManagedDotNet40Platform : ManagedPlatformBase
    {
        #region Properties
        public ManagedDotNet40Platform()
            : base(ClrRuntimeFactory.GetGetClrIdentityManagerProc())
        {
        }

        public override string Name
        {
            get
            {
                // A pointer size other than 4 or 8 throws SystemException.
                switch (IntPtr.Size)
                {
                    case 4:
                        return "4.0-x86";

                    case 8:
                        return "4.0-x64";

                    default:
                        throw new SystemException();
                }
            }
        }
        #endregion

        internal override StrongNameApi StrongNameApi
        {
            get { return DotNet40StrongNameApi.Instance; }
        }
    }
}
