/*
 * MSBuild task that fails the build when MustInstallVsx reports the IDE extension missing, after
 * starting the setup executable beside the task assembly with /first-setup; the check is skipped
 * when PostSharp30.IsUnattended returns true.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Utilities;
using PostSharp.HQ.Vsx;

namespace PostSharp.MSBuild
{
    public class PostSharp30InstallVsx : Task
    {
        public override bool Execute()
        {
            // First, test the extensions are well enabled.

            if ( !PostSharp30.IsUnattended() && VsxUtilities.MustInstallVsx() )
            {
                string exePath = Path.Combine( Path.GetDirectoryName( (this.GetType().Assembly).Location ), "PostSharp.Hq.v3.0.exe" );
                Process.Start( exePath, "/first-setup" );
                this.Log.LogError("The PostSharp 3 extension for Visual Studio is not installed or is disabled.", new object[0]);
                return false;
            }

            return true;
        }
    }
}
