/*
 * Reports the operating system as Win32NT and reads its version from the product version of
 * kernel32.dll in the system folder. The version is computed on first access and cached in a field
 * for later calls.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Platform.Neutral
{
    class WindowsSystemServices : IOperatingSystemVersionService
    {
        #region IOperatingSystemVersionService Members

        public string Identifier
        {
            // Always the Win32NT name, whatever platform the process actually runs on.
            get { return PlatformID.Win32NT.ToString(); }
        }

        Version version;
        
        public Version Version
        {
            get
            {
                // Null until the first read; later reads return the cached value without opening
                // the file again.
                if ( this.version == null )
                {
                    // We need to use the version of kernel and not of the operating system
                    // because Environment.OSVersion.Version is compromised by the application
                    // manifest.

                    string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    string kernelPath = Path.Combine(systemDir, "kernel32.dll");
                    FileVersionInfo infov = FileVersionInfo.GetVersionInfo(kernelPath);
                    // Built from the product version parts of the library, not its file version
                    // parts.
                    this.version = new Version(infov.ProductMajorPart, infov.ProductMinorPart, infov.ProductBuildPart, infov.ProductPrivatePart);
                }
                return this.version;
            }
        }

        #endregion
    }
}
