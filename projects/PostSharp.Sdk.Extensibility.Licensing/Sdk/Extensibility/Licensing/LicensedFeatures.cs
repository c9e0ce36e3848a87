using System;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Features that a licence grants (stored as an Int64 field of the licence).
    /// </summary>
    [Flags]
    public enum LicensedFeatures : ulong
    {
        None = 0,

        /// <summary>
        /// Running the weaver at all; <see cref="UserLicenseManager.Initialize(string)"/> requires it.
        /// </summary>
        Hosting = 0x01,

        Sdk = 0x02,

        /// <summary>
        /// The aspects of the free edition; includes <see cref="Hosting"/>.
        /// </summary>
        BasicFeatures = 0x04 | Hosting,

        VisualStudioExtension = 0x08,
        MulticastInheritance = 0x10,
        AdaptiveCodeGeneration = 0x20,
        EventLevelAspects = 0x40,
        CompositeAspects = 0x80,
        ProfessionalAspectFeatures = 0x100,

        All = ulong.MaxValue
    }
}
