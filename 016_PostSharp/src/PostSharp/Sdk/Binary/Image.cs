/*
 * Holds the image-level header settings of a portable executable module: target machine, kind,
 * alignments, versions, subsystem, three boolean feature flags, stack and heap sizes, and metadata
 * and runtime versions. Each value sits in a private field behind a property with no validation,
 * so any value written is kept as is. A new instance starts with default alignments. The internal
 * copy constructor duplicates another image's settings field by field.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    public class Image
    {
        /// <summary>
        /// Only the two alignments get defaults: 0x1000 (4096) bytes for sections in memory and
        /// 0x200 (512) bytes in the file. Every other setting stays at its type default (zero,
        /// false or null) until set.
        /// </summary>
        public Image ()
        {
            SectionAlignment = 0x1000;
            FileAlignment = 0x200;
        }

        /// <summary>
        /// Chains to the default constructor, then overwrites every field, both alignments
        /// included, with the source's values. The defaults therefore survive only if the source
        /// holds them. The copy is shallow; MetadataVersionString shares the same immutable string.
        /// Being internal, only this assembly can clone an image.
        /// </summary>
        internal Image(Image original)
            : this()
        {
            TargetMachine = original.TargetMachine;
            Kind = original.Kind;
            LinkerMajorVersion = original.LinkerMajorVersion;
            LinkerMinorVersion = original.LinkerMinorVersion;
            BaseAddress = original.BaseAddress;
            FileAlignment = original.FileAlignment;
            SectionAlignment = original.SectionAlignment;
            OperatingSystemMajorVersion = original.OperatingSystemMajorVersion;
            OperatingSystemMinorVersion = original.OperatingSystemMinorVersion;
            ImageMajorVersion = original.ImageMajorVersion;
            ImageMinorVersion = original.ImageMinorVersion;
            SubsystemMajorVersion = original.SubsystemMajorVersion;
            SubsystemMinorVersion = original.SubsystemMinorVersion;
            Subsystem = original.Subsystem;
            SupportsHighEntropyVirtualAddresses = original.SupportsHighEntropyVirtualAddresses;
            RequiresAppContainer = original.RequiresAppContainer;
            SupportsControlFlowGuard = original.SupportsControlFlowGuard;
            StackReserve = original.StackReserve;
            StackCommit = original.StackCommit;
            HeapReserve = original.HeapReserve;
            HeapCommit = original.HeapCommit;
            Attributes = original.Attributes;
            MetadataVersionString = original.MetadataVersionString;
            MetadataMajorVersion = original.MetadataMajorVersion;
            MetadataMinorVersion = original.MetadataMinorVersion;
            RuntimeMajorVersion = original.RuntimeMajorVersion;
            RuntimeMinorVersion = original.RuntimeMinorVersion;
        }

        /// <summary>
        /// ReadOnly(true) from System.ComponentModel only tells property browsers and designers to
        /// show the value as read-only; the public setter still works from code.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public System.Reflection.ImageFileMachine TargetMachine
        {
            get { return targetMachine; }
            set { targetMachine = value; }
        }
        [System.ComponentModel.ReadOnly(true)]
        public PortableExecutableKind Kind
        {
            get { return kind; }
            set { kind = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public byte LinkerMajorVersion
        {
            get { return linkerMajorVersion; }
            set { linkerMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public byte LinkerMinorVersion
        {
            get { return linkerMinorVersion; }
            set { linkerMinorVersion = value; }
        }

        /// <summary>
        /// Preferred load address, held as ulong so a 64-bit base address fits.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public ulong BaseAddress
        {
            get { return baseAddress; }
            set { baseAddress = value; }
        }

        /// <summary>
        /// Stored independently of SectionAlignment; setting one neither checks nor changes the
        /// other.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public uint FileAlignment
        {
            get { return fileAlignment; }
            set { fileAlignment = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public uint SectionAlignment
        {
            get { return sectionAlignment; }
            set { sectionAlignment = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort OperatingSystemMajorVersion
        {
            get { return operatingSystemMajorVersion; }
            set { operatingSystemMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort OperatingSystemMinorVersion
        {
            get { return operatingSystemMinorVersion; }
            set { operatingSystemMinorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort ImageMajorVersion
        {
            get { return imageMajorVersion; }
            set { imageMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort ImageMinorVersion
        {
            get { return imageMinorVersion; }
            set { imageMinorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort SubsystemMajorVersion
        {
            get { return subsystemMajorVersion; }
            set { subsystemMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ushort SubsystemMinorVersion
        {
            get { return subsystemMinorVersion; }
            set { subsystemMinorVersion = value; }
        }

        /// <summary>
        /// Held as a plain int rather than an enumeration, so any numeric subsystem value is kept.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public int Subsystem
        {
            get { return subsystem; }
            set { subsystem = value; }
        }

        /// <summary>
        /// These three flags lack the ReadOnly attribute, so property browsers let users edit them,
        /// unlike the version and size settings.
        /// </summary>
        public bool SupportsHighEntropyVirtualAddresses
        {
            get { return supportsHighEntropyVirtualAddresses; }
            set { supportsHighEntropyVirtualAddresses = value; }
        }

        public bool RequiresAppContainer
        {
            get { return requiresAppContainer; }
            set { requiresAppContainer = value; }
        }

        public bool SupportsControlFlowGuard
        {
            get { return supportsControlFlowGuard; }
            set { supportsControlFlowGuard = value; }
        }

        /// <summary>
        /// The four stack and heap sizes are ulong, wide enough for the values of a 64-bit header.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public ulong StackReserve
        {
            get { return stackReserve; }
            set { stackReserve = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ulong StackCommit
        {
            get { return stackCommit; }
            set { stackCommit = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ulong HeapReserve
        {
            get { return heapReserve; }
            set { heapReserve = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ulong HeapCommit
        {
            get { return heapCommit; }
            set { heapCommit = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public ImageAttributes Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }

        /// <summary>
        /// The metadata version string and the two metadata version numbers are separate fields;
        /// setting one does not update the others.
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string MetadataVersionString
        {
            get { return metadataVersionString; }
            set { metadataVersionString = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public int MetadataMajorVersion
        {
            get { return metadataMajorVersion; }
            set { metadataMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly(true)]
        public int MetadataMinorVersion
        {
            get { return metadataMinorVersion; }
            set { metadataMinorVersion = value; }
        }

        /// <summary>
        /// Runtime version pair, copied alongside the metadata versions by the copy constructor.
        /// </summary>
        [System.ComponentModel.ReadOnly( true )]
        public int RuntimeMajorVersion
        {
            get { return runtimeMajorVersion; }
            set { runtimeMajorVersion = value; }
        }

        [System.ComponentModel.ReadOnly( true )]
        public int RuntimeMinorVersion
        {
            get { return runtimeMinorVersion; }
            set { runtimeMinorVersion = value; }
        }

        #region Fields

        /// <summary>
        /// Backing fields, one per property. The copy constructor assigns all 27, so any field
        /// added here needs a matching line there, or clones will lose its value.
        /// </summary>
        System.Reflection.ImageFileMachine targetMachine;
        PortableExecutableKind kind;
        byte linkerMajorVersion;
        byte linkerMinorVersion;
        ulong baseAddress;
        uint fileAlignment;
        uint sectionAlignment;
        ushort operatingSystemMajorVersion;
        ushort operatingSystemMinorVersion;
        ushort imageMajorVersion;
        ushort imageMinorVersion;
        ushort subsystemMajorVersion;
        ushort subsystemMinorVersion;
        int subsystem;
        bool supportsHighEntropyVirtualAddresses;
        bool requiresAppContainer;
        bool supportsControlFlowGuard;
        ulong stackReserve;
        ulong stackCommit;
        ulong heapReserve;
        ulong heapCommit;
        ImageAttributes attributes;

        string metadataVersionString;
        int metadataMajorVersion;
        int metadataMinorVersion;

        int runtimeMajorVersion;
        int runtimeMinorVersion;
        #endregion
    }
}
