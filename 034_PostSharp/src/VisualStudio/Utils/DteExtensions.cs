/*
 * Reads the full path of the active Visual Studio document, returning null with a trace instead of
 * throwing when DTE, the document or its name is missing.
 */
using System;
using EnvDTE;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
  public static class DteExtensions
  {
    public static string GetActiveDocumentFullName( this _DTE dte )
    {
      try
      {
        if ( dte == null || dte.ActiveDocument == null || dte.ActiveDocument.FullName == null )
        {
          TraceUtility.TraceInformation( "Cannot retrieve active document FullName" );
          return null;
        }

        return dte.ActiveDocument.FullName;
      }
      catch ( Exception ex)
      {
        TraceUtility.TraceWarning("Cannot retrieve ActiveDocument.FullName: {0}", ex.ToString());
        return null;
      }
    }
  }
}
