/*
 * Describes UWP targets, locating reference assemblies under the Windows 10 SDK folders in Program
 * Files (x86) by platform version instead of through the SDK repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    public class UwpPlatformInfo : PlatformInfo
    {
        internal UwpPlatformInfo( PlatformInfoFactory factory, FrameworkName frameworkName, FrameworkName platform, AssemblyProcessorArchitecture processorArchitecture )
            : base( factory, frameworkName, platform, processorArchitecture )
        {
        }

        /// <summary>
        /// Ignores sdkReferenceDirectories. For platform version V it scans Windows
        /// Kits\10\UnionMetadata\V\Facade, which is skipped if absent, plus every subdirectory of
        /// Windows Kits\10\References\V. Directory.GetDirectories throws if that References folder
        /// does not exist.
        /// </summary>
        private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssemblies( IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            var programFilesFolderPath = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 );
            var platformVersion = this.PlatformName.Version.ToString();
            var referenceDirectories = new List<string>
            {
                Path.Combine( programFilesFolderPath, @"Windows Kits\10\UnionMetadata", platformVersion, @"Facade" )
            };
            
            foreach ( var referenceDirectory in Directory.GetDirectories( Path.Combine( programFilesFolderPath, @"Windows Kits\10\References", platformVersion ) ) )
            {
                referenceDirectories.Add( referenceDirectory );
            }

            return GetAssembliesInDirectories( referenceDirectories );
        }
    }
}
