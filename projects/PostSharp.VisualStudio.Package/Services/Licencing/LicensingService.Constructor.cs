using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Licencing
{
    // The constructor that 034's file lost: the workspace is the service its import aspect would set; the set of
    // scanned directories is the read-only field the scan fills.
    internal sealed partial class LicensingService
    {
        public LicensingService( IWorkspaceService workspace )
        {
            this.workspace = workspace;
            this.scannedDirectories = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        }
    }
}
