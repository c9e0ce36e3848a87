/*
 * Describes an assembly found on disk by adding its file path, a Guid, its target framework and a
 * reference-assembly flag to the name data held by StandaloneAssemblyName. The main constructor
 * rejects a NoPlatform identity unless it is flagged as a reference assembly. The obsolete
 * overload derives that flag from the architecture, so its calls always pass the check.
 */
using System;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel;

public class StandaloneAssemblyIdentity : StandaloneAssemblyName, IAssemblyIdentity
{
    /// <summary>
    /// Passes processorArchitecture == NoPlatform as isReferenceAssembly: an X86 assembly becomes a
    /// non-reference identity, while a NoPlatform one becomes a reference identity.
    /// </summary>
    [Obsolete("The IsReferenceAssembly flag must be set. Use the other overload of this constructor instead.")]
    public StandaloneAssemblyIdentity(
        BindingContext bindingContext,
        string path,
        Guid guid,
        string name,
        Version version,
        string? culture,
        byte[]? publicKeyToken,
        AssemblyProcessorArchitecture processorArchitecture = AssemblyProcessorArchitecture.None,
        bool isRetargetable = false,
        FrameworkName? targetFramework = null)
        : this(
            bindingContext, path, guid, name, version, culture, publicKeyToken, processorArchitecture, targetFramework,
            processorArchitecture == AssemblyProcessorArchitecture.NoPlatform, isRetargetable)
    {
    }

    public StandaloneAssemblyIdentity(
        BindingContext bindingContext,
        string path,
        Guid guid,
        string name,
        Version version,
        string? culture,
        byte[]? publicKeyToken,
        AssemblyProcessorArchitecture processorArchitecture,
        FrameworkName? targetFramework,
        bool isReferenceAssembly,
        bool isRetargetable = false)
        : base(bindingContext, name, version, culture, publicKeyToken, processorArchitecture, isRetargetable)
    {
        // Reference assemblies may have any architecture. Only a non-reference identity with
        // NoPlatform fails, and it throws before any of this class's properties are set.
        if (!isReferenceAssembly && processorArchitecture == AssemblyProcessorArchitecture.NoPlatform)
            throw new AssertionFailedException(
                $"Assembly with processor architecture \"{nameof(AssemblyProcessorArchitecture.NoPlatform)}\" must be considered as a reference assembly.");

        this.TargetFramework = targetFramework;
        this.Path = path;
        this.Guid = guid;
        this.IsReferenceAssembly = isReferenceAssembly;
    }

    public string Path { get; }

    public Guid Guid { get; }

    public FrameworkName? TargetFramework { get; }

    public bool IsReferenceAssembly { get; }

    public override string ToString()
    {
        // Doubled braces emit literal braces, so the framework and path each appear wrapped in {}
        // after the base name text.
        return $"{base.ToString()}, TargetFramework={{{this.TargetFramework}}}, Path={{{this.Path}}}";
    }
}
