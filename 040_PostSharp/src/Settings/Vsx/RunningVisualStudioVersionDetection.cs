using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Setup.Configuration;

namespace PostSharp.Settings.Vsx
{
    public static class RunningVisualStudioVersionDetection
    {
        /// <summary>
        /// Obtains the Visual Studio version number hosting the current process,
        /// as a semantic version (used in VSIX packages).
        /// </summary>
        /// <returns>A semantic version number or null if the current process is not VS.</returns>
        public static string? GetSemanticVersionFromActiveProcess()
        {
            try
            {
                // This code was taken from https://github.com/microsoft/vswhere/wiki/Examples

                var setupConfiguration = (SetupConfiguration?) Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID( new Guid( "177F0C4A-1CD3-4DE7-A32C-71DBBB9FA36D" ) ) );

                if ( setupConfiguration.GetInstanceForCurrentProcess() is ISetupInstanceCatalog catalog )
                {
                    ISetupPropertyStore properties = catalog.GetCatalogInfo();

                    if ( properties.GetNames().Contains( "productSemanticVersion" ) )
                    {
                        return properties.GetValue( "productSemanticVersion" );
                    }
                }

                return null;
            }
            catch ( COMException )
            {
                // This happens when the method is called outside Visual Studio.

                return null;
            }
        }
    }
}
