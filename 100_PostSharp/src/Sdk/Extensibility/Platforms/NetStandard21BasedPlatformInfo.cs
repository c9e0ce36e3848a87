using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Helpers;
using AssemblyResolvingHelper = PostSharp.Sdk.CodeModel.Binding.AssemblyResolvingHelper;
using PostSharp.Sdk.CodeModel.Binding;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class NetStandard21BasedPlatformInfo : PlatformInfo
    {
        /// <summary>
        /// Determines whether the platform has a reference or targeting pack.
        /// </summary>
        public sealed override bool HasTargetingPack => false;

        /// <inheritdoc/>
        public sealed override bool SupportsSerialization => true;

        public override bool BinarySerializerUnsafe => true;


        /// <inheritdoc/>
        private protected sealed override int? ValidFrameworkVersionPositions => 2;

        protected NetStandard21BasedPlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName) 
            : base(factory, frameworkName, AssemblyProcessorArchitecture.None)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="NetStandard21BasedPlatformInfo"/>.
        /// </summary>
        protected NetStandard21BasedPlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName, FrameworkName platform)
            : base(factory, frameworkName, platform, AssemblyProcessorArchitecture.None)
        {
        }

        private protected override bool IsFrameworkCompatible(NuGet.Frameworks.NuGetFramework framework)
        {
            return base.IsFrameworkCompatible(framework) ||
                // Microsoft.Build.Utilities.Core.v10-wpf.11.0.0.nupkg contains it's own version of System.Runtime that is
                // compatible with .NET5 and .NET2
                framework.Framework == NuGet.Frameworks.FrameworkConstants.FrameworkIdentifiers.NetFramework;
        }
    }
}
