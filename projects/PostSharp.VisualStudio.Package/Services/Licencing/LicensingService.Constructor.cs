using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Licencing
{
    // The constructor that 034's file lost: the workspace is the service its import aspect would set; the set of
    // scanned directories is the read-only field the scan fills. The package's service repository creates it without
    // arguments: the workspace is then the one the repository gives, as the import would set it.
    internal sealed partial class LicensingService
    {
        public LicensingService() : this( (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) ) )
        {
        }

        public LicensingService( IWorkspaceService workspace )
        {
            this.workspace = workspace;
            this.scannedDirectories = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        }
    }
}
