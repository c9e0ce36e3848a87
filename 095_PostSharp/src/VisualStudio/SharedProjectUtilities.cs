/*
 * Finds the projects that import a shared project in Visual Studio. GetImportingProjects reads the
 * shared-project property from the root item of the given hierarchy. If that yields an
 * IVsSharedAssetsProject, its importing projects are copied into a new array; otherwise one static
 * empty array is returned.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.VisualStudio.Utils;
using Microsoft.Internal.VisualStudio.PlatformUI;


namespace PostSharp.VisualStudio
{
    public class SharedProjectUtilities : PostSharp.VisualStudio.Utils.ISharedProjectUtilities
    {
        /// <summary>
        /// Property id passed to the hierarchy lookup to get the root item's shared-assets project.
        /// </summary>
        private const int VSHPROPID_SharedProject = -2153;

        /// <summary>
        /// Returned by every call that finds no shared project, so callers must not write into it.
        /// </summary>
        private readonly static IVsHierarchy[] emptyHierarchies = new IVsHierarchy[0];

        public IVsHierarchy[] GetImportingProjects(IVsHierarchy hierarchy)
        {
            IVsSharedAssetsProject assetsProject;
            if (HierarchyUtilities.TryGetHierarchyProperty(
                            hierarchy,
                            (uint)VSConstants.VSITEMID.Root,
                            VSHPROPID_SharedProject,
#pragma warning disable CS0618 // Type or member is obsolete
                            out assetsProject)
#pragma warning restore CS0618 // Type or member is obsolete
            && assetsProject != null)
            {
                // this is a shared project item; find owning project
                var enumerator = assetsProject.EnumImportingProjects();
                // Sized by the enumerator's Count; e.g. two importing projects give a two-element
                // array in enumeration order.
                var imports = new IVsHierarchy[enumerator.Count];
                for (int i = 0; i < imports.Length; i++)
                {
                    imports[i] = enumerator[i];
                }
                return imports;
            }
            else
            {
                // not shared project item
                return emptyHierarchies;
            }
        }
    }
}
