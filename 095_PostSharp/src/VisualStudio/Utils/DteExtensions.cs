using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using System;

namespace PostSharp.VisualStudio.Utils
{
    public static class DteExtensions
    {
        public static string GetActiveDocumentFullName(this _DTE dte)
        {
            try
            {
                if (dte == null || dte.ActiveDocument == null || dte.ActiveDocument.FullName == null)
                {
                    // Have checks in place since sometimes ActiveDocument might not be set or work correctly, (i.e: Log window is open, custom boot windows, etc.)
                    TraceUtility.TraceInformation("Cannot retrieve active document FullName" );
                    return null;
                }
                else
                {
                    return dte.ActiveDocument.FullName;
                }
            }
            catch (Exception ex)
            {
                // Adding a global exception handler around this code since many check points are in the user changing window cycle. DTE sometimes fails.
                TraceUtility.TraceWarning("Cannot retrieve ActiveDocument.FullName: {0}", ex.ToString() );
                return null;
            }
        }
    }
}
