/*
 * Gets the automation-model Project for a Visual Studio hierarchy from the extension object of its
 * root item.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Utils
{
    static class DteHelpers
    {
        public static Project ToDteProject( IVsHierarchy hierarchy )
        {
            if (hierarchy == null) throw new System.ArgumentNullException("hierarchy");

            object projectObject = null;
            // Any non-negative HRESULT, S_FALSE included, is accepted, and the cast then assumes
            // the object is a Project.
            if ( hierarchy.GetProperty( VSConstants.VSITEMID_ROOT, (int) __VSHPROPID.VSHPROPID_ExtObject, out projectObject) >= 0)
                return (EnvDTE.Project) projectObject;
            throw new System.ArgumentException("Hierarchy is not a project.");
        }

    }
}
