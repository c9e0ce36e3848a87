using System.Runtime.InteropServices;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Gets the processor architecture of the operating system (not of the current process).
    /// </summary>
    internal static class ArchitectureHelper
    {
        public static Architecture GetOSArchitecture()
        {
            return RuntimeInformation.OSArchitecture;
        }
    }
}
