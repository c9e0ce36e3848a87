using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Flags of the assembly reference.
    /// </summary>
    [Flags]
    public enum AssemblyRefAttributes
    {
        /// <summary>
        /// No attribute.
        /// </summary>
        None = 0,

        /// <summary>
        /// The assembly reference holds the full (unhashed) public key.
        /// </summary>
        PublicKey = 0x0001,

        /// <summary>
        /// The assembly reference can use a different set of assemblies than the current one.
        /// </summary>
        Retargetable = 0x0100,

        /// <summary>
        /// If set, indicates a WindowsRuntime reference.
        /// </summary>
        WindowsRuntime = 0x0200,

        /// <summary>
        /// These two bits equal EnableJITCompileTracking and DisableJITCompileOptimizer in
        /// AssemblyAttributes (0x8000, 0x4000), so values can be cast between the enums.
        /// </summary>
        EnableJitCompileTracking = 0x8000, // From "DebuggableAssemblyAttribute".
        DisableJitCompileOptimizer = 0x4000, // From "DebuggableAssemblyAttribute".
    }
}
