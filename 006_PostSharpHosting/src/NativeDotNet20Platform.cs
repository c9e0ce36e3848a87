/*
 * Loads assemblies for a native .NET 2.0 platform by their binding identity, using the evidence of
 * the host's own assembly. It names itself after the process bitness and supplies the 2.0
 * strong-name API.
 */
using System;
using System.Reflection;
using PostSharp.Hosting.DotNet;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Hosting
{
    internal class NativeDotNet20Platform : NativeDotNetPlatform
    {
        public NativeDotNet20Platform(IntPtr getClrIdentityManagerFunctionPointer)
            : base(getClrIdentityManagerFunctionPointer)
        {
        }

        protected override Assembly LoadAssemblyImpl(IAssemblyName assemblyName)
        {
            string bindingIdentity = AssemblyNameExtensions.GetBindingIdentity(assemblyName);
            // The doubled braces put literal braces around the identity in the log message.
            AssemblyLoadHelper.WriteLine("Invoking Assembly.Load({{{0}}})", bindingIdentity);
            return Assembly.Load(bindingIdentity, GetType().Assembly.Evidence);
        }

        public override string Name
        {
            get
            {
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so a 64-bit process
                // gets "2.0-x64"; any other size throws.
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

        internal override StrongNameApi StrongNameApi
        {
            get { return DotNet20StrongNameApi.Instance; }
        }
    }
}
