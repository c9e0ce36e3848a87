using System.Collections.Generic;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Service providing access to the resources contained in
    /// the project configuration file.
    /// </summary>
    public interface IProjectResourceRepositoryService : IService
    {
        /// <summary>
        /// Enumerates resources of the given section name and namespace.
        /// </summary>
        /// <param name="sectionName">Section name.</param>
        /// <param name="sectionNamespace">Section namespace.</param>
        /// <returns>
        /// A collection of <see cref="ProjectResource"/> objects.
        /// </returns>
        IEnumerable<ProjectResource> GetResources(string sectionName,
                                                  string sectionNamespace);

        /// <summary>
        /// Returns a resource of given section name, namespace and resource name.
        /// </summary>
        /// <param name="sectionName">Section name.</param>
        /// <param name="sectionNamespace">Section namespace.</param>
        /// <param name="resourceName">Resource name.</param>
        /// <returns>A <see cref="ProjectResource"/> object.</returns>
        ProjectResource GetResource(string sectionName,
                                    string sectionNamespace,
                                    string resourceName);
    }
}
