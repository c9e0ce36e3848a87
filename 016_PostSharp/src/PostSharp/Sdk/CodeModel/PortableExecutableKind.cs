namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Architecture of the portable executable (PE).
    /// </summary>
    public enum PortableExecutableKind : ushort
    {
        /// <summary>
        /// PE32 or ROM image.
        /// </summary>
        PE32 = 0x10b, // IMAGE_NT_OPTIONAL_HDR32_MAGIC 
      
        /// <summary>
        /// PE32+ image.
        /// </summary>
        PE32Plus = 0x20b // IMAGE_NT_OPTIONAL_HDR64_MAGIC
    }
}
