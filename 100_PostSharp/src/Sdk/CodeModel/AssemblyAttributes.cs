using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum AssemblyAttributes
    {
        None = 0,

        PublicKey = 1,

        Retargetable = 0x100,

        WindowsRuntime = 0x200,

        ContentTypeMask = 0x200,


        // these should be the only values the Platform field is ever set to
        Msil = 0x0010,
        X86 = 0x0020,
        IA64 = 0x0030,
        AMD64 = 0x0040,
        ARM = 0x0050,
        ARM64 = 0x0060,
        NoPlatform = 0x0070,
        /// <summary>
        /// Platform is a three-bit value, so test (attributes &amp; PlatformMask) == X86 rather
        /// than HasFlag. ARM (0x50) contains the Msil bit 0x10, and ContentTypeMask equals
        /// WindowsRuntime.
        /// </summary>
        PlatformMask = NoPlatform,

        PlatformSpecified = 0x0080,

        DisableJITCompileOptimizer = 0x4000,

        EnableJITCompileTracking = 0x8000,
    }
}
