/*
 * A portable-library platform that takes all of its behaviour from NetPortablePlatformInfo except
 * that it reports having no targeting pack.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class NetPortable5PlatformInfo : NetPortablePlatformInfo
    {
        public NetPortable5PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName) : base(factory, frameworkName)
        {
        }

        public override bool HasTargetingPack => false;

    }
}
