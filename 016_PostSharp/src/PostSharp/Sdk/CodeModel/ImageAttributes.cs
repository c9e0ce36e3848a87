using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Option flags specified in a managed PE file header.
    /// </summary>
    [Flags]
    public enum ImageAttributes
    {
        /// <summary>
        /// No attribute.
        /// </summary>
        None = 0x00000000,

        /// <summary>
        /// The image file contains managed code only.
        /// </summary>
        ILOnly = 0x00000001,
        
        /// <summary>
        /// The image file requires a machine that supports 32-bit 
        /// architecture, or a machine with 64-bit architecture
        /// that is able to run 32-bit code.
        /// </summary>
        Requires32Bits = 0x00000002,

        /// <summary>
        /// The image file is 32-bit but should be run in a 64-bit 
        /// environment when possible.
        /// </summary>
        Prefers32Bits = 0x00020002,

        /// <summary>
        /// The Main method of the image is not decorated with the
        /// <see cref="MethodDefAttributes.Static"/> and 
        /// <see cref="MethodDefAttributes.PInvokeImpl"/> attributes. 
        /// </summary>
        NativeEntryPoint = 0x00000010,

        /// <summary>
        /// The public key is stored in the assembly and must be considered when
        /// building the file's hash value.
        /// </summary>
        StrongNameRequired = 0x00000008,

        /// <summary>
        /// Enable just-my-code debugging and make the debugger generate
        /// debug symbols.
        /// </summary>
        TrackDebugData = 0x00010000,
    }
}
