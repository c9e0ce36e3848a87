/*
 * Describes Xamarin.iOS, a Silverlight-derived platform that keeps the base binding policies and
 * adds Facades folders to the reference scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class XamarinIosFramework : SilverlightBasedPlatformInfo
    {
        public XamarinIosFramework( PlatformInfoFactory factory, FrameworkName frameworkName )
            : base( factory, frameworkName )
        {
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies( IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            if (sdkReferenceDirectories == null)
            {
                return null;
            }

            // Each SDK directory D adds D and D/Facades, with duplicates removed by Union. Missing
            // Facades folders are skipped by GetAssembliesInDirectories.
            return this.GetAssembliesInDirectories( sdkReferenceDirectories.Union(sdkReferenceDirectories.Select(dir => Path.Combine(dir, "Facades"))) );
        }
    }
}
