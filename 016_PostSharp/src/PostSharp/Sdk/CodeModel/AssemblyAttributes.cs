/*
 * Flag set for an assembly; PublicKey, Retargetable and the two JIT bits combine bitwise.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum AssemblyAttributes
    {
        None = 0x0000,
        PublicKey = 0x0001,
        Retargetable = 0x0100,
        DisableJITCompileOptimizer = 0x4000,
        EnableJITCompileTracking = 0x8000,
    }
}
