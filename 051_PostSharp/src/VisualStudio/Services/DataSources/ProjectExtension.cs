/*
 * Builds the full path of a project's built output from the Visual Studio automation model. It
 * returns null whenever a property read fails or yields null. Otherwise it joins the project's
 * LocalPath, the active configuration's OutputPath and OutputFileName by plain string
 * concatenation.
 */
using System;
using System.IO;
using EnvDTE;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal static class ProjectExtension
    {
        public static string GetProjectOutputName( this Project project )
        {
            string projectName;
            // Name is read only to see whether the project object answers; a throw here means null
            // is returned before any path work.
            try
            {
                projectName = project.Name;
            }
            catch ( Exception )
            {
                return null;
            }

            // ConfigurationManager may fail.
            Configuration config;
            try
            {
                if ( project.ConfigurationManager == null )
                    return null;

                config = project.ConfigurationManager.ActiveConfiguration;
                if ( config == null )
                    return null;
            }
            catch ( Exception )
            {
                return null;
            }
            
            string localPath;
            try
            {
                localPath = (string) project.Properties.GetItem( "LocalPath" );
            }
            catch
            {
                // A throw while reading LocalPath leaves an empty prefix, so the joined path
                // becomes relative and GetFullPath resolves it against the process's current
                // directory.
                localPath = "";
            }
            if ( localPath == null )
                return null;

            string outputPath = config.Properties.GetItem( "OutputPath" ) as string;
            if ( outputPath == null )
                return null;

            string outputFileName = project.Properties.GetItem( "OutputFileName" ) as string;
            if ( outputFileName == null )
                return null;

            // Example: "C:\src\App\" + "bin\Debug\" + "App.dll" gives
            // "C:\src\App\bin\Debug\App.dll"; the parts are joined as given, with no separator
            // added.
            string resultingPath = Path.GetFullPath( localPath + outputPath + outputFileName );
            return resultingPath;
        }
    }
}
