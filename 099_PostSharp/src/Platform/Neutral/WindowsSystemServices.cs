/*
 * Reports the Windows NT platform identifier and computes the operating system version from
 * kernel32.dll's product version on first read. The result is cached in a field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.Neutral
{
    internal class WindowsSystemServices : IOperatingSystemVersionService
    {
        public string Identifier => PlatformID.Win32NT.ToString();

        private Version version;

        public Version Version
        {
            get
            {
                if (this.version == null)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // Reads kernel32.dll from the system folder. Its product version parts,
                        // not its file version parts, become the four Version components.
                        var kernel32path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "kernel32.dll");
                        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(kernel32path);
                        version = new Version(fileVersion.ProductMajorPart, fileVersion.ProductMinorPart, fileVersion.ProductBuildPart, fileVersion.ProductPrivatePart);
                    }
                    else
                    {
                        // Non-Windows platforms get 0.0.0.0. Because it is non-null, it is cached
                        // like a real version.
                        version = new Version(0, 0, 0, 0);
                    }
                }

                return this.version;
            }
        }
    }
}
