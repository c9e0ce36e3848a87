using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The bit values match the members of AssemblyAttributes with the same names, so the two enums
    /// can be cast between each other.
    /// </summary>
    [Flags]
    public enum AssemblyRefAttributes
    {
        None = 0x0000,
        PublicKey = 0x0001,
        Retargetable = 0x0100,  // Assembly ref can be retargeted (at runtime) to an  assembly ref with a different public key.
        WindowsRuntime = 0x0200,  // The assembly ref is to a Windows Runtime (WinRT)
        
        EnableJitCompileTracking = 0x8000,  

        DisableJitCompileOptimizer = 0x4000,// Temporarily disable JIT compiler optimizations
    }
}
