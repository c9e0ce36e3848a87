/*
 * Represents a platform with no targeting pack, at priority 2 and with processor architecture
 * None. Because HasTargetingPack is false, asking it for reference assemblies throws
 * NotSupportedException instead of returning a list.
 */
using PostSharp.Compiler.Diagnostics;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

internal sealed class NoTargetingPackPlatform : PlatformInfo
{
    private protected override int? Priority => 2;

    public NoTargetingPackPlatform( PlatformInfoFactory factory, FrameworkName frameworkName )
        : base( factory, frameworkName, AssemblyProcessorArchitecture.None ) { }

    public override bool HasTargetingPack => false;

    private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssembliesCore( IPlatformContext context, IReadOnlyList<string> gacDirectories ) => throw new NotSupportedException();
}
