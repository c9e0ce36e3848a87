/*
 * Lists the projects that import a Visual Studio shared project. GetImportingProjects asks the
 * hierarchy for its shared-assets project through a hierarchy property. If one is found, it copies
 * each project from that project's importing-projects enumeration into a new array. Otherwise it
 * returns one shared empty array.
 */
namespace PostSharp.VisualStudio
{
    public class SharedProjectUtilities : PostSharp.VisualStudio.Utils.ISharedProjectUtilities
    {
        /// <summary>
        /// This one array is reused for every hierarchy without a shared-assets project, so those
        /// calls allocate nothing.
        /// </summary>
        private static readonly Microsoft.VisualStudio.Shell.Interop.IVsHierarchy[] emptyHierarchies = new Microsoft.VisualStudio.Shell.Interop.IVsHierarchy[0];
        public Microsoft.VisualStudio.Shell.Interop.IVsHierarchy[] GetImportingProjects(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy)
        {
            Microsoft.VisualStudio.Shell.Interop.IVsSharedAssetsProject sharedAssetsProject;
            // A failed lookup and a lookup that succeeds but yields null both lead to the empty
            // result.
            if (!global::Microsoft.Internal.VisualStudio.PlatformUI.HierarchyUtilities.TryGetHierarchyProperty<Microsoft.VisualStudio.Shell.Interop.IVsSharedAssetsProject>(hierarchy, 4294967294, -2153, out sharedAssetsProject) || sharedAssetsProject == null)
            {
                return global::PostSharp.VisualStudio.SharedProjectUtilities.emptyHierarchies;
            }
            Microsoft.VisualStudio.Shell.Interop.IVsEnumHierarchies importingProjects = sharedAssetsProject.EnumImportingProjects();
            // Count is read once, and the array is filled by index from 0 to count-1; for example,
            // a count of 3 copies items 0, 1 and 2.
            int count = importingProjects.Count;
            Microsoft.VisualStudio.Shell.Interop.IVsHierarchy[] result = new Microsoft.VisualStudio.Shell.Interop.IVsHierarchy[count];
            int index = 0;
            while (index < result.Length)
            {
                result[index] = importingProjects[index];
                index++;
            }
            return result;
        }
    }
}
