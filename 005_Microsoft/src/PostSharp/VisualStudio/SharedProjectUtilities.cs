/*
 * Lists the projects that import a shared project. It reads the shared assets property from the
 * root item of the given hierarchy, then copies that enumeration into an array.
 */
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio
{
	public class SharedProjectUtilities : ISharedProjectUtilities
	{
		private const int VSHPROPID_SharedAssetsProject = -2153;

		private static readonly IVsHierarchy[] emptyHierarchies = new IVsHierarchy[0];

		public IVsHierarchy[] GetImportingProjects(IVsHierarchy hierarchy)
		{
			IVsSharedAssetsProject sharedAssetsProject;

			// A failed lookup and a null property value both fall through to the empty result.
			if (HierarchyUtilities.TryGetHierarchyProperty(
				hierarchy,
				(uint)VSConstants.VSITEMID.Root,
				VSHPROPID_SharedAssetsProject,
				out sharedAssetsProject) &&
				sharedAssetsProject != null)
			{
				IVsEnumHierarchies importingProjects = sharedAssetsProject.EnumImportingProjects();
				// The array is sized from the count read once, before the indexed copy.
				IVsHierarchy[] result = new IVsHierarchy[importingProjects.Count];

				for (int i = 0; i < result.Length; i++)
				{
					result[i] = importingProjects[i];
				}

				return result;
			}

			// The same zero-length static array is reused on every fall-through.
			return emptyHierarchies;
		}
	}
}
