namespace PostSharp.VisualStudio.Utils
{
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// Utilities for shared projects.
    /// </summary>
    public interface ISharedProjectUtilities
    {
        /// <summary>
        /// Gets the list of projects currently being imported.
        /// </summary>
        IVsHierarchy[] GetImportingProjects( IVsHierarchy hierarchy );
    }
}
