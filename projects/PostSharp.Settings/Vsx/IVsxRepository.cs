using System;
using System.Collections.Generic;
using PostSharp.Settings.Vsx.Installation;
using PostSharp.Settings.Vsx.VisualStudio;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Where the setup learns which Visual Studio installations there are and which extensions they hold, and how
    /// an extension is installed into one. The 6.x form is declared in no part (007 has the 4.3 form under
    /// PostSharp.HQ.Vsx): written from its callers (034 VsxProcess, 095 VsxUtilities).
    /// </summary>
    internal interface IVsxRepository
    {
        IEnumerable<VisualStudioInstance> GetAllInstances();

        bool IsVisualStudioInstalled( string version );

        bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion );

        bool IsVsxUpdateRequired( string vsVersion, VsxPackage package );

        Version GetVsxInstalledVersion( string vsVersion, VsxPackage package );

        Version GetVsUpdateVersion( Version skuVersion, VisualStudioInstance instance );

        IEnumerable<MissingPrerequisite> GetMissingPrerequisites( VsxPackage package, VisualStudioInstance instance );

        IProgressTask CreateInstallVsxTask( EligibleInstallationInstance instance, bool hideTask );
    }
}
