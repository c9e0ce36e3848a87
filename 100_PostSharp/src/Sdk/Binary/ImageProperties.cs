/*
 * Holds the PE header settings of an image as settable properties, starting with a section
 * alignment of 4096 and a file alignment of 512. Clone copies every value and gives the copy its
 * own MetadataProperties clone, so editing the metadata settings of one leaves the other
 * unchanged.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary;

public class ImageProperties : ICloneable
{
    public ImageProperties()
    {
        this.SectionAlignment = 4096;
        this.FileAlignment = 512;
    }

    /// <summary>
    /// MetadataProperties is not set by the constructor, so it must be assigned before Clone is
    /// called.
    /// </summary>
    public ImageProperties Clone()
    {
        var clone = (ImageProperties) this.MemberwiseClone();

        clone.MetadataProperties = this.MetadataProperties.Clone();
        return clone;
    }

    object ICloneable.Clone()
    {
        return this.Clone();
    }

    /// <summary>
    /// ReadOnly from System.ComponentModel affects only designers and property grids. The setters
    /// stay public, and ClrImageLoader sets Attributes directly.
    /// </summary>
    [ReadOnly(true)]
    public ImageFileMachine TargetMachine { get; set; }

    [ReadOnly(true)]
    public bool LargeAddressAware { get; set; }

    [ReadOnly(true)]
    public PeKind Kind { get; set; }

    [ReadOnly(true)]
    public byte LinkerMajorVersion { get; set; }

    [ReadOnly(true)]
    public byte LinkerMinorVersion { get; set; }

    [ReadOnly(true)]
    public ulong BaseAddress { get; set; }

    [ReadOnly(true)]
    public uint FileAlignment { get; set; }

    [ReadOnly(true)]
    public uint SectionAlignment { get; set; }

    [ReadOnly(true)]
    public ushort OperatingSystemMajorVersion { get; set; }

    [ReadOnly(true)]
    public ushort OperatingSystemMinorVersion { get; set; }

    [ReadOnly(true)]
    public ushort ImageMajorVersion { get; set; }

    [ReadOnly(true)]
    public ushort ImageMinorVersion { get; set; }

    [ReadOnly(true)]
    public ushort SubsystemMajorVersion { get; set; }

    [ReadOnly(true)]
    public ushort SubsystemMinorVersion { get; set; }

    [ReadOnly(true)]
    public int Subsystem { get; set; }

    /// <summary>
    /// These three flags carry no ReadOnly attribute, so designers may edit them.
    /// </summary>
    public bool SupportsHighEntropyVirtualAddresses { get; set; }

    public bool RequiresAppContainer { get; set; }

    public bool SupportsControlFlowGuard { get; set; }

    [ReadOnly(true)]
    public ulong StackReserve { get; set; }

    [ReadOnly(true)]
    public ulong StackCommit { get; set; }

    [ReadOnly(true)]
    public ulong HeapReserve { get; set; }

    [ReadOnly(true)]
    public ulong HeapCommit { get; set; }

    [ReadOnly(true)]
    public ImageAttributes Attributes { get; set; }

    [ReadOnly(true)]
    public int RuntimeMajorVersion { get; set; }

    [ReadOnly(true)]
    public int RuntimeMinorVersion { get; set; }

    public MetadataProperties MetadataProperties { get; set; }
}
