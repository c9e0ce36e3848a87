namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A type of a section within a PE file
    /// </summary>
    public enum DataSectionKind
    {
        /// <summary>
        /// A section in a PE-file which contains methods (known as `.text` section in native PE-files) 
        /// </summary>
        Default = 0,

        /// <summary>
        /// A section in a PE-file which contains methods (known as `.text` section in native PE-files) 
        /// </summary>
        Text = 0,

        /// <summary>
        /// A section in a PE-file which contains static fields, field default values and method RVAs.
        /// </summary>
        Data = 1,

        /// <summary>
        /// A section in a PE-file which contains thread-local storage.
        /// </summary>
        ThreadLocalStorage = 2,
    }
}
