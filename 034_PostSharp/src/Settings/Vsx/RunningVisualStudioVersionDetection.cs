/*
 * Asks the Visual Studio setup configuration COM API for the instance hosting the current process
 * and returns its productSemanticVersion catalog value, or null.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Setup.Configuration;

namespace PostSharp.Settings.Vsx
{
    public static class RunningVisualStudioVersionDetection
    {

      
        public static string GetSemanticVersionFromActiveProcess()
        {
            try
            {
                // Creates the COM class from the CLSID, casts it to SetupConfiguration and
                // pattern-matches the current-process instance as an ISetupInstanceCatalog. An
                // instance without a catalog gives null.
                if (((SetupConfiguration) Activator
                    .CreateInstance(Marshal.GetTypeFromCLSID(
                        new Guid("177F0C4A-1CD3-4DE7-A32C-71DBBB9FA36D")))).GetInstanceForCurrentProcess() as ISetupInstanceCatalog is { } catalog)
                {
                    var catalogInfo = catalog.GetCatalogInfo();

                    if (catalogInfo.GetNames().Contains("productSemanticVersion"))
                        return catalogInfo.GetValue("productSemanticVersion");
                }

                return null;
            }
            catch (COMException)
            {
                // COM failures from creation or the lookup yield null instead of propagating.
                return null;
            }
        }
    }
}
