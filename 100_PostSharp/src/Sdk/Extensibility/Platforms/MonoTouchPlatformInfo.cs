/*
 * Describes the MonoTouch platform. Binding policies come from the Silverlight-derived base, and
 * only the collection of reference assemblies differs.
 */
using PostSharp.Reflection;
using System.IO;
using PostSharp.Extensibility;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel.Binding;
using System.Runtime.Versioning;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class MonoTouchPlatformInfo : SilverlightBasedPlatformInfo
    {
        public MonoTouchPlatformInfo(FrameworkName frameworkName, PlatformInfoFactory factory)
            : base(factory, frameworkName)
        {
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(  IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            if (sdkReferenceDirectories == null)
            {
                return null;
            }

            // Unlike MonoAndroid, every SDK directory contributes its Facades subdirectory, so for
            // directory D the scan covers D and D/Facades. A missing Facades folder is skipped.
            return this.GetAssembliesInDirectories( sdkReferenceDirectories.Union(sdkReferenceDirectories.Select(dir => Path.Combine(dir, "Facades"))) );
        }
    }
}
