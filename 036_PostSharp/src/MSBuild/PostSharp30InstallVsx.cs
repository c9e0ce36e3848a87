/*
 * Checks during a build whether the PostSharp 3 Visual Studio extension must be installed; if so,
 * it fails the build after trying to launch the setup program that sits beside the task assembly.
 */
using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.HQ.Vsx;

namespace PostSharp.MSBuild
{
    public class PostSharp30InstallVsx : Task
    {


        public override bool Execute()
        {

            // Unattended builds skip the check entirely and succeed.
            if (PostSharp30.IsUnattended())
            {
                this.Log.LogMessage(MessageImportance.Low, "Don't install VSX because the build is unattended.");
                return true;
            }



            if ( VsxUtilities.MustInstallVsx() )
            {
                this.Log.LogError( "The PostSharp 3 extension for Visual Studio is not installed or is disabled." );

                string postSharpHqPath = Path.Combine( Path.GetDirectoryName( this.GetType().Assembly.Location ), "PostSharp.Hq.v3.0.exe" );

                if ( !File.Exists( postSharpHqPath ) )
                {
                    this.Log.LogError( "Cannot find the file \"{0}\".", postSharpHqPath );
                }
                else
                {
                    this.Log.LogMessage( MessageImportance.High, "Launching '{0}'.", postSharpHqPath );
                    System.Diagnostics.Process.Start( postSharpHqPath, "/first-setup" );
                }

                // Returns false whether or not the program was found, and the launched setup is
                // not waited on.
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
