/*
 * Describes a platform identified by a framework name and a processor architecture. Framework
 * references are produced only when the caller supplies reference names, and the base class's
 * GetPcpFrameworkReferences resolves them; otherwise the result is null.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Reflection;

internal class ArchitecturePlatformInfo : PlatformInfo
{
    internal ArchitecturePlatformInfo(
        PlatformInfoFactory factory,
        System.Runtime.Versioning.FrameworkName frameworkName,
        PostSharp.Reflection.AssemblyProcessorArchitecture processorArchitecture )
        : base( factory, frameworkName, processorArchitecture )
    {
    }

    private protected override  IEnumerable<FrameworkProjectReference>? GetFrameworkReferences( IPlatformContext context,
        IReadOnlyList<string>? frameworkReferenceNames )
    {
        // A null list of names yields null rather than an empty sequence, so callers can tell
        // "none given" apart from "none resolved".
        if ( frameworkReferenceNames == null)
        {
            return null;
        }
        else
        {
            return GetPcpFrameworkReferences( frameworkReferenceNames );
        }
    }
}
