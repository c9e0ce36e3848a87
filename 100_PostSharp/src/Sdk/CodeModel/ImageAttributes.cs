using System;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum ImageAttributes
    {
        None = 0,
        ILOnly = 0x0001,  // The file contains Only IL
        Requires32Bits = 0x0002,
        /// <summary>
        /// This value includes the Requires32Bits bit, so a flag test for Requires32Bits is also
        /// true here. Check Prefers32Bits first.
        /// </summary>
        Prefers32Bits = Requires32Bits | 0x00020000,  // Prefered architecture is 32 bit. Requires .NET 4.5.
        NativeEntryPoint = 0x0010,  // Loader has to transfer control to native entry point after image is loaded
        StrongNameRequired = 0x0008,  // Image rejected unless it contains a verified strong name
        TrackDebugData = 0x10000,
    }
}
