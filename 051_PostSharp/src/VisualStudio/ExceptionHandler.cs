/*
 * Gives the Visual Studio extension two error helpers. OnException passes an exception to the
 * PostSharp reporter, tagged with this assembly's file version. ThrowOnFailure turns a failing COM
 * HRESULT into a COMException.
 */
using System;
using System.Diagnostics;
using PostSharp.Sdk.User;

namespace PostSharp.VisualStudio
{
    public static class ExceptionHandler
    {
        static readonly Version applicationVersion;

        static ExceptionHandler()
        {
            // Read once, from the assembly file's version resource, when the class is first used.
            FileVersionInfo versionInformation = FileVersionInfo.GetVersionInfo(typeof(ExceptionHandler).Assembly.Location);
            applicationVersion = new Version(versionInformation.FileMajorPart, versionInformation.FileMinorPart, versionInformation.FileBuildPart,
                                   versionInformation.FilePrivatePart);

        }
        public static void OnException(Exception exception)
        {
            try
            {
                // Exceptions from reporting are swallowed, so a failed report never escapes the
                // caller's own handler.
                ExceptionPackager.ReportException(exception, string.Format("Visual Studio {0} Extension for PostSharp",
                    "2008"), applicationVersion, null);
            }
            catch (Exception)
            {}
        }

        public static void ThrowOnFailure(int hr, string description)
        {
            // Only failure codes throw; S_OK, S_FALSE and other success codes pass.
            if (hr < 0)
            {
                if (description == null)
                    description = "";
                else if (description.Length > 0)
                    description += " ";
                
                // For example, description "Load" with hr 0x80004005 gives "Load Error
                // code:80004005", and a null description gives just "Error code:80004005".
                description += string.Format( "Error code:{0:x}", hr );

                throw new System.Runtime.InteropServices.COMException(description, hr);
            }
        }
    }
}
