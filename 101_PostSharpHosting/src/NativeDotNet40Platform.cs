using System;
using System.Reflection;
using System.Security.Policy;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Hosting.DotNet;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Hosting
{
    internal class NativeDotNet40Platform : NativeDotNetPlatform
    {
        public NativeDotNet40Platform(IntPtr getClrIdentityManagerFunctionPointer, string hostConfigurationFile)
            : base(getClrIdentityManagerFunctionPointer, hostConfigurationFile)
        {
        }

        #region LoadAssemblyImpl
        
        /// <summary>
        /// Loads an assembly given its display name or its full path (the difference is detected automatically).
        /// </summary>
        /// <param name="assemblyName">The assembly identity (any part of the identity may be ommited)</param>
        /// <param name="path">The full path to the assembly file.</param>
        /// <returns>The loaded <see cref="Assembly"/>.</returns>
        protected override Assembly LoadAssemblyImpl(IAssemblyName assemblyName, string path)
        {
            string assemblyString = assemblyName.GetReferenceName();
            
            AssemblyLoadHelper.WriteLine("Invoking Assembly.Load({{{0}}})", assemblyString);
            return Assembly.Load(assemblyString);
        }
        #endregion

        #region PassThroughDomain
        /// <summary>
        /// Gets the framework name.
        /// </summary>
        public override string Name
        {
            get
            {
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

        internal override StrongNameApi StrongNameApi
        {
            get { return DotNet40StrongNameApi.Instance; }
        }
        #endregion
    }
}
