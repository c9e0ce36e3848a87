/*
 * MSBuild task that, unless PostSharp30.IsUnattended reports true, asks
 * VsxUtilities.MustInstallVsx whether the extension needs setup. If so, it logs an error, starts
 * the installer found beside this task's assembly, and fails the build.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.HQ;
using PostSharp.HQ.Vsx;

namespace PostSharp.MSBuild
{
    public class PostSharp30InstallVsx : Task
    {
        public override bool Execute()
        {
            // Checked first so unattended builds never start an interactive installer and always
            // succeed here.
            if (PostSharp30.IsUnattended())
            {
                Log.LogMessage(MessageImportance.Low, "Don't install VSX because the build is unattended.");
                return true;
            }  

            if (VsxUtilities.MustInstallVsx())
            {                
                Log.LogError("The PostSharp Tools for Visual Studio is not installed, is disabled, or must be updated.");
                string filePath = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), 
                    "PostSharp.Hq.v3.0.exe");

                if (!File.Exists(filePath))
                {
                    Log.LogError("Cannot find the file \"{0}\".", filePath);
                }
                else
                {
                    Log.LogMessage(MessageImportance.High, "Launching '{0}'.", filePath);

                    // The installer is started without waiting for it to finish.
                    Process.Start(filePath, "/first-setup");
                }
                // Returns false whether or not the installer was found, so the logged error fails
                // the build.
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
