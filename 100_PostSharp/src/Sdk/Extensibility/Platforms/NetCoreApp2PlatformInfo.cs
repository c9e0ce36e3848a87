/*
 * Describes a .NET Core 2 platform on top of NetStandard2BasedPlatformInfo. The base class picks a
 * version of the microsoft.netcore.app package and calls FormatReferenceDirectory to turn its
 * package folder into the reference folder. This class supplies the runtime assemblies from the
 * directory of the runtime running the build and, for compilation binding only, a runtime binding
 * policy. Type indexes are split per binding context under the base directory.
 */
using PostSharp.CodeModel.TypeSignatures;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Utilities;
using PostSharp.Serialization.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal sealed class NetCoreApp2PlatformInfo : NetStandard2BasedPlatformInfo
    {
        public NetCoreApp2PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName)
            : base(factory, frameworkName)
        {
        }

        /// <summary>
        /// Looked up in platformContext.Packages by the base class, and lower-cased there again
        /// when probing repository folders.
        /// </summary>
        public override string ReferencePackageName => "microsoft.netcore.app";

        protected override string FormatReferenceDirectory( string packageDirectory )
        {
            // Example: package folder P and a framework whose short folder name is netcoreapp2.0
            // give P/ref/netcoreapp2.0.
            return Path.Combine(packageDirectory, "ref", this.NuGetFramework.GetShortFolderName());
        }

        internal override IEnumerable<FrameworkProjectReference>? GetRuntimeAssemblies(IPlatformContext platformContext)
        {
            // Runtime assemblies come from the directory of the runtime executing this code, not
            // from a package, so platformContext is not used.
            return this.GetAssembliesInDirectory(RuntimeEnvironment.GetRuntimeDirectory(), null, false);
        }

        internal override IEnumerable<IAssemblyBindingPolicy>? GetBindingPolicies(IPlatformContext platformContext, BindingContext bindingContext)
        {
            // Any other binding context yields an empty sequence, so no policy applies there.
            if (bindingContext == BindingContext.Compilation)
            {
                yield return new NetCoreAppRuntimeAssemblyBindingPolicy(this.FrameworkName);
            }
        }

        internal override string GetTypeIndexDirectory(IPlatformContext platformContext, BindingContext bindingContext)
        {
            // Adds one folder per context, e.g. <base>/CompilationContext, so indexes built for
            // different binding contexts get different directories.
            return Path.Combine(base.GetTypeIndexDirectory(platformContext, bindingContext), $"{bindingContext}Context");
        }


        internal override IAssemblyIdentity? GetRuntimeAssembly(IAssemblyName assemblyName)
        {
            // The boolean result is not consulted; the method returns whatever identity the helper
            // wrote to its out parameter.
            NetCoreAppRuntimeAssembliesHelper.TryGetRuntimeAssemblyLocation(assemblyName, out var identity);
            return identity;
        }
    }
}
