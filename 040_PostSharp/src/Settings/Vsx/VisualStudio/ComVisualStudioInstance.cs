using Microsoft.VisualStudio.Setup.Configuration;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostSharp.Settings.Vsx.VisualStudio
{
    /// <summary>
    /// Describes a Visual Studio instance discovered through the setup configuration API.
    /// </summary>
    [Immutable]
    public class ComVisualStudioInstance : VisualStudioInstance
    {
        /// <summary>
        /// Gets of sets the <see cref="ISetupInstance2"/> instance that describes the Visual Studio instsance.
        /// </summary>
        [Reference]
        public ISetupInstance2 SetupInstance2 { get; set; }

        /// <summary>
        /// Builds the label shown for the instance, appending the product display version when the
        /// catalog provides one, as in "Name (version)".
        /// </summary>
        private static string CreateDisplayName( ISetupInstance2 setupInstance2 )
        {
            try
            {
                // The cast yields null when the instance lacks catalog support, which skips to the
                // plain name.
                ISetupInstanceCatalog catalog = setupInstance2 as ISetupInstanceCatalog;

                if ( catalog != null )
                {
                    var catalogInfo = catalog.GetCatalogInfo();

                    if ( catalogInfo.GetNames().Contains( "productDisplayVersion" ) )
                    {
                        string productDisplayVersion = catalogInfo.GetValue( "productDisplayVersion" );

                        // If this throws a COMException, the plain name is read again below.
                        return setupInstance2.GetDisplayName() + " (" + productDisplayVersion + ")";
                    }
                }
            }
            catch ( COMException )
            {
                // Accessing the catalog can throw COM exceptions.
            }

            // This call is outside the try block, so a failure here reaches the caller.
            return setupInstance2.GetDisplayName();
        }
    }
}
