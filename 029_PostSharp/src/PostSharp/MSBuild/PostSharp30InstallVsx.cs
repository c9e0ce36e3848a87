using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.HQ.Vsx;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Install PostSharp Tools for Visual Studio if it is not already installed.
    /// </summary>
    public class PostSharp30InstallVsx : Task
    {

        /// <summary>
        /// Gets the tool directory.
        /// </summary>
        /// <value>
        /// The tool directory.
        /// </value>
        public string ToolDirectory { get; set; }



        /// <summary>
        /// When overridden in a derived class, executes the task.
        /// </summary>
        /// <returns>
        /// true if the task succeeded; otherwise, false.
        /// </returns>
        public override bool Execute()
        {
            // Unattended builds succeed without any check, so the setup program is never launched
            // there.
            if (PostSharp30.IsUnattended())
            {
                this.Log.LogMessage(MessageImportance.Low, "Don't install VSX because the build is unattended.");
                return true;
            }

            var vsxUtilities = new VsxUtilities();

            
            if (vsxUtilities.MustInstallVsx())
            {
                this.Log.LogError("The PostSharp Tools for Visual Studio is not installed, is disabled, or must be updated.");

                // Try to run the PostSharp HQ app
                var postSharpHqExecutablePath = Path.Combine(this.ToolDirectory, "PostSharp.Hq.v3.0.exe");

                // A missing executable adds a second error. The build still fails below.
                if (!File.Exists(postSharpHqExecutablePath))
                {
                    this.Log.LogError("Cannot find the file \"{0}\".", postSharpHqExecutablePath);
                }
                else
                {
                    this.Log.LogMessage(MessageImportance.High, "Launching '{0}'.", postSharpHqExecutablePath);
                    System.Diagnostics.Process.Start(postSharpHqExecutablePath, "/first-setup");
                }


                // Fails the build even when the setup program was launched. Process.Start does not
                // wait for it to finish, so the build has to be run again after setup.
                return false;
            }
            string[] oldestVsxVersion;
            // An outdated extension only warns and the build goes on. The version literal here and
            // the one in the message must change together.
            if (!vsxUtilities.CheckInstalledVsxVersions("4.1.16.0",
                                                          out oldestVsxVersion))
            {
                this.Log.LogWarning(
                    "The version of PostSharp Tools for Visual Studio({1}) is older than the version of the PostSharp NuGet package in this project ({0}).",
                    "4.1.16.0", string.Join(", ", oldestVsxVersion));
            }


            return true;
        }
    }
}
