namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Signing options for the IL Assembler.
    /// </summary>
    internal enum StrongNameOptions
    {
        /// <summary>
        /// No signing.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Normal signing, using a key container or a key pair.
        /// </summary>
        Sign = 1,

        /// <summary>
        /// Delay-sign, using a public key file.
        /// </summary>
        DelaySign = 2
    }
}
