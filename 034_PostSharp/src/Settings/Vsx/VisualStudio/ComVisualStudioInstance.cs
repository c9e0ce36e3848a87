/*
 * Wraps a COM setup instance as a VisualStudioInstance, taking its version from the setup instance
 * and building its display name before the base constructor runs.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.Setup.Configuration;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx.VisualStudio
{
    [Immutable]
    public class ComVisualStudioInstance : VisualStudioInstance
    {
        /// <summary>
        /// CreateDisplayName is static because it must run in the base-constructor call.
        /// </summary>
        public ComVisualStudioInstance( ISetupInstance2 setupInstance2 )
            : base( CreateDisplayName( setupInstance2 ), setupInstance2.GetInstallationVersion() )
        {
            this.SetupInstance2 = setupInstance2;
        }

        [Reference]
        public ISetupInstance2 SetupInstance2 { get; set; }

        private static string CreateDisplayName( ISetupInstance2 setupInstance2 )
        {
            try
            {
                // Only instances that also expose a catalog can supply a display version.
                if ( setupInstance2 is ISetupInstanceCatalog instanceCatalog )
                {
                    ISetupPropertyStore catalogInfo = instanceCatalog.GetCatalogInfo();

                    // For display name X and catalog version Y, the result is "X (Y)".
                    if ( catalogInfo.GetNames().Contains( "productDisplayVersion" ) )
                    {
                        string productDisplayVersion = catalogInfo.GetValue( "productDisplayVersion" );

                        return setupInstance2.GetDisplayName() + " (" + productDisplayVersion + ")";
                    }
                }
            }
            catch ( System.Runtime.InteropServices.COMException )
            {
                // fall back to the code below.
            }

            // This call sits outside the try, so a COMException here reaches the caller.
            return setupInstance2.GetDisplayName();
        }
    }
}
