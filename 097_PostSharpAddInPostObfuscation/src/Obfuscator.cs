using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// Enumerates all the supported obfuscators
    /// </summary>
    public enum Obfuscator
    {
        /// <summary>
        /// Indicates an unspecified obfuscator. The <see cref="ObfuscatorType"/> field has to be set too.
        /// </summary>
        Other,
        /// <summary>
        /// Indicates the PreEmptive Dotfuscator.
        /// </summary>
        Dotfuscator
    }
}
