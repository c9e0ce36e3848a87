namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Exception reason in the event <see cref="AssemblyLocator.AssemblyLoadException"/>.
    /// </summary>
    public enum AssemblyLoadExceptionReason
    {
        /// <summary>
        /// Unknown exception.
        /// </summary>
        None,

        /// <summary>
        /// Processor architectures of the load request and the loading assembly do not match.
        /// </summary>
        ProcessorArchitectureMismatch,

        /// <summary>
        /// The loading assembly is a "mixed" assembly that contains managed code and unmanaged (Win32) code.
        /// </summary>
        MixedAssembly,

        /// <summary>
        /// A dependent module cannot be loaded. The managed assembly, possibly part of a multifile assembly,
        /// is referencing a linked file that cannot be loaded.
        /// </summary>
        CannotLoadModule,

        /// <summary>
        /// The requested assembly/module should not be loaded because it has a level 0 or level 1 security attribute.
        /// This does not apply within the same assembly (<see cref="ArgumentException"/> with FileNotFoundException is thrown in that case).
        /// </summary>
        ShouldNotLoadAssembly,

        /// <summary>
        /// The culture of the load request and the loading assembly do not match.
        /// </summary>
        CultureMismatch,

        /// <summary>
        /// The public key of the load request and the loading assembly do not match.
        /// </summary>                        
        PublicKeyMismatch,

        /// <summary>
        /// The version number of the load request and the loading assembly do not match.
        /// </summary>
        VersionMismatch,
    }
}
