using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Hosting.DotNet;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.BindingMaps;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using System.Text;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Base class for a <see cref="Platform"/> running over the native (non-managed) .NET platform.
    /// </summary>
    internal abstract class NativeDotNetPlatform : DotNetPlatform
    {
        private readonly PostSharpDomainManager domainManager;

        private readonly Set<Module> modules = new Set<Module>();

        private readonly Dictionary<Assembly, string> assemblyLocations = new Dictionary<Assembly, string>();

        /// <summary>
        /// Loads an assembly given its display name or its full path (the difference is detected automatically).
        /// To be implemented by the subclass.
        /// </summary>
        /// <param name="assemblyName">The assembly identity (any part of the identity may be ommited)</param>
        /// <param name="path">The full path to the assembly file.</param>
        /// <returns>The loaded <see cref="Assembly"/>.</returns>
        protected abstract Assembly LoadAssemblyImpl(IAssemblyName assemblyName, string path);

        private bool inAssemblyResolve;
        private readonly object assemblyResolveLock = new object();
        
        private FrameworkName nativeFramework = FrameworkNameHelpers.GetNativeFrameworkName();

        /// <summary>
        /// Initializes a new <see cref="NativeDotNetPlatform"/>.
        /// </summary>
        /// <param name="pGetClrIdentityManagerProc">Pointer to the <see cref="NativeDllFacade.GetCLRIdentityManager"/> method.</param>
        /// <param name="hostConfigurationFile">Path to a file which will be (temporarily) used as the app.config file (used to attach a debugger).</param>
        protected NativeDotNetPlatform(IntPtr pGetClrIdentityManagerProc, string hostConfigurationFile)
            : base(pGetClrIdentityManagerProc)
        {
            domainManager = PostSharpDomainManager.Current;
            if (!string.IsNullOrEmpty(hostConfigurationFile))
            {
                base.HostConfigurationFile = hostConfigurationFile;
            }
        }


        /// <summary>
        /// Load the assembly given it's file name.
        /// </summary>
        /// <param name="fileName">File name (can be relative in certain circunstances).</param>
        /// <returns>The loaded assembly</returns>
        /// <exclude/>
        public override Assembly LoadAssemblyFromFile(string fileName)
        {
            AssemblyLoadHelper.WriteLine("NativeDotNetPlatform.LoadAssemblyFromFile( \"{0}\" ).", fileName);

            // We have to use the full path, so it cannot be null.
            IAssemblyName assemblyName = ImageHelper.GetAssemblyBindingIdentity(fileName);
            base.Domain.AssemblyLocator.SetAssemblyLocation(assemblyName, fileName, AssemblyLoadContext.Reflection);

            return this.LoadAssemblyFromName(assemblyName);
        }

        /// <summary>
        /// Loads an assembly given its fully qualified name.
        /// </summary>
        /// <param name="assemblyName">Display name of the assembly. <i>The full public key information is required</i>.</param>
        /// <returns>The loaded <see cref="Assembly"/>, or <b>null</b> if no assembly could be found at the
        /// resulting location.</returns>

        public override Assembly LoadAssemblyFromName(IAssemblyName assemblyName)
        {
            AssemblyLoadHelper.WriteLine("NativeDotNetPlatform.LoadAssemblyFromName( \"{0}\" ).", assemblyName);

            IAssemblyName evaluatedName = Domain.DirectReflectionBindingPolicyManager.EvaluatePolicy(assemblyName, true);

            // Try to reuse an existing assembly.
            Assembly assembly = Domain.AssemblyLocator.FindAssemblyInAppDomain(evaluatedName);

            if (assembly == null)
            {
                string path;
                IAssemblyName realName;
                if (!Domain.AssemblyLocator.FindAssembly(evaluatedName, AssemblyLoadContext.Reflection, out path, out realName))
                {
                    throw new AssemblyLoadException(String.Format("Cannot find an assembly named '{0}'.", evaluatedName.GetFullName()), AssemblyLoadHelper.GetLog(), AssemblyLoadHelper.LastExceptionReason, evaluatedName);
                }

                this.Domain.AssemblyLocator.SetAssemblyLocation(realName, path, AssemblyLoadContext.Reflection);
                if (AssemblyNameExtensions.Equals(realName, assemblyName))
                {
                    realName = realName.SetRetargetable(assemblyName.IsRetargetable);
                }

                assembly = this.LoadAssemblyImpl(realName, path);
                foreach(var module in assembly.GetModules())
                    this.modules.AddIfAbsent(module);

                this.assemblyLocations[assembly] = path;
            }

            return assembly;
        }

        public override string GetAssemblyLocation(Assembly assembly)
        {
            string location;
            if (this.assemblyLocations.TryGetValue(assembly, out location))
                return location;

            if (assembly.IsDynamic)
                return null;

            return assembly.Location;
        }

        public override bool IsMemoryMapped( Module module )
        {
            return module.Assembly.HostContext == 0;
        }

        #region SetDomain
        public override void SetDomain(Domain domain)
        {
            base.SetDomain(domain);
            System.AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            lock (this.assemblyResolveLock)
            {
                if (this.inAssemblyResolve)
                    return null;

                this.inAssemblyResolve = true;

                try
                {
                    AssemblyLoadHelper.WriteLine("OnAssemblyResolve: " + args.Name);
                    AssemblyLoadHelper.Indent();

                    IAssemblyName assemblyName = AssemblyNameWrapper.GetWrapper(args.Name);

                    try
                    {
                        Assembly assembly = LoadAssemblyFromName(assemblyName);
                        AssemblyLoadHelper.WriteLine("OnAssemblyResolve: returning {0}.", assembly != null ? assembly.ToString() : "null");
                        return assembly;
                    }
                    catch (Exception ex)
                    {
                        AssemblyLoadHelper.WriteLine(ex.ToString());
                        return null;
                    }
                    finally
                    {
                        AssemblyLoadHelper.Unindent();
                    }

                }
                finally
                {
                    this.inAssemblyResolve = false;
                }
            }
        }
        #endregion

        #region EvaluateBindingPolicy
        public override PostSharp.Reflection.IAssemblyName EvaluateBindingPolicy(PostSharp.Reflection.IAssemblyName assemblyName)
        {
            string bindingIdentity = assemblyName.GetBindingIdentity();
            string redirectedName;
            using (new PlatformLock())
            {
                int bufferSize = 512;
                StringBuilder buffer = new StringBuilder(bindingIdentity, bufferSize);

                if (!domainManager.Host.ApplyBindingPolicy(buffer, ref bufferSize))
                {
                    buffer = new StringBuilder(bindingIdentity, bufferSize);
                    domainManager.Host.ApplyBindingPolicy(buffer, ref bufferSize);
                }
                if (bufferSize > 0)
                {
                    redirectedName = buffer.ToString();
                }
                else
                {
                    redirectedName = null;
                }
            }

            if (redirectedName != null)
                return AssemblyNameWrapper.GetWrapper(redirectedName);
            else
                return assemblyName;
        }
        #endregion

        #region RedirectFile
        public override void RedirectFile(string originalPath, string newPath)
        {
            this.domainManager.Host.RedirectFile(originalPath, newPath);
        }
        #endregion

        #region Dispose
        public override void Dispose()
        {
            base.Dispose();
            this.domainManager.Host.ClearFileRedirections();
        }

        #endregion
    }
}
