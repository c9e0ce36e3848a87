/*
 * Converts a Visual Studio hierarchy into its DTE Project object by reading the extensibility
 * object of the hierarchy's root item.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Utils
{
    internal static class DteHelpers
    {
        public static Project ToDteProject(IVsHierarchy hierarchy)
        {
            if ( hierarchy == null )
            {
                throw new ArgumentNullException( "hierarchy" );
            }
            
            object value = null;
            // A non-negative HRESULT means success. The returned object is then cast to Project,
            // and the cast throws if it is some other type. A failing HRESULT falls through to the
            // ArgumentException.
            if (hierarchy.GetProperty(
                (uint)VSConstants.VSITEMID.Root,
                (int)__VSHPROPID.VSHPROPID_ExtObject,
                out value ) >= 0)
            {
                return (Project) value;
            }

            throw new ArgumentException( "Hierarchy is not a project." );
        }
    }
}
