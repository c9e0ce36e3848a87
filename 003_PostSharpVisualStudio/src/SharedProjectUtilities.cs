/*
 * Returns the projects that import a Visual Studio hierarchy when it is a shared assets project,
 * reading that project from the root item's property and copying its importing projects into an
 * array.
 */
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio
{
    public class SharedProjectUtilities : ISharedProjectUtilities
    {
        /// <summary>
        /// Shared empty result, so callers never receive null; it is one instance, so callers must
        /// not write into it.
        /// </summary>
        private static readonly IVsHierarchy[] emptyHierarchies = new IVsHierarchy[0];

        public IVsHierarchy[] GetImportingProjects(IVsHierarchy hierarchy)
        {
            IVsSharedAssetsProject project;
            // The property lookup can succeed yet yield null, hence both checks before use.
            if (HierarchyUtilities.TryGetHierarchyProperty(hierarchy, VSConstants.VSITEMID_ROOT, (int)__VSHPROPID7.VSHPROPID_SharedAssetsProject, out project) &&
                project != null)
            {
                IVsEnumHierarchies enumHierarchies = project.EnumImportingProjects();

                // Sized from Count, then filled by index.
                var hierarchies = new IVsHierarchy[enumHierarchies.Count];
                for (int i = 0; i < hierarchies.Length; i++)
                {
                    hierarchies[i] = enumHierarchies[i];
                }
                return hierarchies;
            }

            return emptyHierarchies;
        }
    }
}
