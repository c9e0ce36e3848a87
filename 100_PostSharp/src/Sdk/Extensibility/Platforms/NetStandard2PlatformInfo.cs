/*
 * Points reference lookups at the netstandard.library package, in the build/<short framework
 * folder name>/ref subdirectory of a given package directory.
 */
using System.Runtime.Versioning;
using System.IO;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal sealed class NetStandard2PlatformInfo : NetStandard2BasedPlatformInfo
    {
        public NetStandard2PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName) : base(factory, frameworkName)
        {
        }

        protected override string FormatReferenceDirectory(string packageDirectory)
        {
            // E.g. a framework whose short folder name is netstandard2.0 maps "pkg" to
            // pkg/build/netstandard2.0/ref.
            return Path.Combine(packageDirectory, "build", NuGetFramework.GetShortFolderName(), "ref");
        }

        public override string ReferencePackageName => "netstandard.library";
    }

}
