using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// A service giving the resources of a section of the project's configuration (a section name and its XML
    /// namespace), such as a plug-in's built-in logging profiles.
    /// </summary>
    public interface IProjectResourceProvider : IService
    {
        /// <summary>
        /// Gets the resources of a section; none when the provider does not serve it.
        /// </summary>
        IEnumerable<ProjectResource> GetResources( string sectionName, string sectionNamespace );

        /// <summary>
        /// Gets the rank of the provider: providers of a higher priority come first.
        /// </summary>
        int Priority { get; }
    }
}
