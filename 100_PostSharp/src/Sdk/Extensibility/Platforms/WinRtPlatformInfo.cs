/*
 * Describes Windows Runtime targets below .NETCore 5, whose reference assemblies are the SDK
 * reference directories scanned as given.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class WinRtPlatformInfo : PlatformInfo
    {
        internal WinRtPlatformInfo( PlatformInfoFactory factory, FrameworkName frameworkName, AssemblyProcessorArchitecture processorArchitecture ) : base( factory, frameworkName, processorArchitecture )
        {
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(  IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            // Null directories mean there is no targeting pack, and the method returns null.
            // Otherwise no Facades folders are added, unlike the Mono and Xamarin platforms.
            if (sdkReferenceDirectories == null)
            {
                return null;
            }

            return this.GetAssembliesInDirectories( sdkReferenceDirectories );
        }
    }
}
