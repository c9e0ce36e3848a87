/*
 * Describes the MonoAndroid platform. It keeps the Silverlight-derived binding policies and
 * changes only how reference assemblies are gathered from the SDK reference directories.
 */
using PostSharp.Reflection;
using System;
using PostSharp.Extensibility;
using System.IO;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Binding;
using System.Linq;
using System.Runtime.Versioning;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class MonoAndroidPlatformInfo : SilverlightBasedPlatformInfo
    {
        public MonoAndroidPlatformInfo(FrameworkName frameworkName, PlatformInfoFactory factory)
            : base(factory, frameworkName)
        {
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(  IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            if (sdkReferenceDirectories == null)
            {
                return null;
            }

            // Scans every SDK directory, plus a Facades subdirectory for each directory whose path
            // contains "1.0". Union drops duplicate paths, and directories that do not exist are
            // skipped during the scan.
            return this.GetAssembliesInDirectories( sdkReferenceDirectories.Union(sdkReferenceDirectories.Where(dir => dir.Contains("1.0")).Select(dir => Path.Combine(dir, "Facades"))) );
        }
    }
}
