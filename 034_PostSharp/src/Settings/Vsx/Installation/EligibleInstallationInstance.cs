/*
 * Distinguishes a Visual Studio instance and package pairing by type alone: it adds no members and
 * passes both values unchanged to the InstallationInstance base constructor.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Vsx.VisualStudio;

namespace PostSharp.Settings.Vsx.Installation
{
    [Immutable]
    internal class EligibleInstallationInstance : InstallationInstance
    {
        public EligibleInstallationInstance( VisualStudioInstance visualStudioInstance, VsxPackage package ) 
            : base( visualStudioInstance, package )
        {
        }
    }
}
