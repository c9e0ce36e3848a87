/*
 * Computes the full path of a project's build output for the active configuration from the
 * project's LocalPath, the configuration's OutputPath and the OutputFileName property. It returns
 * null and logs a warning whenever the configuration or one of these values cannot be read.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.IO;
using EnvDTE;
using PostSharp.VisualStudio.Utils;

#endregion

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal static class ProjectExtension
    {
        public static string GetProjectOutputName( this Project project )
        {

            string name = project.Name;


            Configuration activeConfiguration;
            try
            {
                // The assignment inside the condition captures the active configuration for use
                // below; reading these properties can throw, so the check sits inside the try
                // block.
                if ( project.ConfigurationManager == null || (activeConfiguration = project.ConfigurationManager.ActiveConfiguration) == null)
                {
                    Trace.TraceWarning("Project '{0}': cannot get the active configuration.", name);
                    return null;
                }
            }
            catch ( Exception ex )
            {
                Trace.TraceWarning( "Project '{0}': cannot get the active configuration: {1}", name, ex.Message );
                return null;
            }

            string projectPath;
            try
            {
                projectPath = (string)project.Properties.GetItem("LocalPath");
            }
            catch
            {
                // There is probably no local path if the project is not saved yet.
                projectPath = "";
            }


            if ( projectPath == null )
            {
                Trace.TraceWarning( "Project '{0}': cannot get the project LocalPath.", name );
                return null;
            }

            string outputPath = activeConfiguration.Properties.GetItem( "OutputPath" ) as string;
            if ( outputPath == null )
            {
                Trace.TraceWarning( "Project '{0}': cannot get the project OutputName.", name );
                return null;
            }

            string outputFileName = project.Properties.GetItem( "OutputFileName" ) as string;
            if ( outputFileName == null )
            {
                Trace.TraceWarning( "Project '{0}': cannot get the project OutputFileName.", name );
                return null;
            }

            // Plain concatenation, so LocalPath and OutputPath must already end with a directory
            // separator: "C:\p\" + "bin\Debug\" + "A.dll" gives "C:\p\bin\Debug\A.dll".
            string fullPath = Path.GetFullPath( projectPath + outputPath + outputFileName );
            return fullPath;

        }
    }
}
