/*
 * Describes a platform with no processor architecture and no targeting pack, whose framework
 * versions use two positions; it cannot enumerate reference assemblies.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal sealed class NetCoreApp1PlatformInfo : PlatformInfo
    {
        private protected override int? ValidFrameworkVersionPositions => 2;

        public NetCoreApp1PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName) : base(factory, frameworkName, AssemblyProcessorArchitecture.None)
        {
        }

        public override bool HasTargetingPack => false;

        private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string> sdkReferenceDirectories)
        {
            // Every request for this platform's reference assemblies fails, and HasTargetingPack
            // is false for it.
            throw new System.NotSupportedException();
        }
    }

}
