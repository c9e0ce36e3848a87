/*
 * Maps a processor architecture to the byte size of a native pointer-sized integer: 4 for X86 and
 * Arm, 8 for IA64, Amd64 and Arm64.
 */
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public static class AssemblyProcessorArchitectureExtensions
    {
        public static int? GetIntPtrSize( this AssemblyProcessorArchitecture processorArchitecture )
        {
            switch ( processorArchitecture )
            {
                case AssemblyProcessorArchitecture.X86:
                case AssemblyProcessorArchitecture.Arm:
                    return 4;

                case AssemblyProcessorArchitecture.IA64:
                case AssemblyProcessorArchitecture.Amd64:
                case AssemblyProcessorArchitecture.Arm64:
                    return 8;

                // Any other enum value yields null, so callers must handle an unknown size.
                default:
                    return null;
            }
        }
    }
}
