using System;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Represents parameters passed to the <see cref="TaskManager"/> by the outer
    /// driver, and that must be passed to the sub-drivers.
    /// </summary>
    [Serializable]
    public sealed class ProjectInvocationParameters
    {
        private readonly string projectConfigurationFile;
        private bool processDependenciesFirst;
        private readonly PropertyCollection properties = new PropertyCollection();
        private readonly TagCollection tags = new TagCollection();
        private bool preventOverwriteAssemblyNames;

        /// <summary>
        /// Initializes a new <see cref="ProjectInvocationParameters"/>.
        /// </summary>
        /// <param name="projectConfigurationFile">
        /// Name of a configuration file which describes the build project.
        /// </param>
        public ProjectInvocationParameters
            ( string projectConfigurationFile )
        {
            this.projectConfigurationFile = projectConfigurationFile;
        }

        /// <summary>
        /// Gets a collection of run-time properties having effect on all project
        /// tasks.
        /// </summary>
        public PropertyCollection Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// Gets the name of the project configuration file.
        /// </summary>
        public string ProjectConfigurationFile
        {
            get { return projectConfigurationFile; }
        }

        /// <summary>
        /// Gets or sets a value indicating that task dependencies must be processed
        /// before the tasks themselves.
        /// </summary>
        public bool ProcessDependenciesFirst
        {
            get { return processDependenciesFirst; }
            set { processDependenciesFirst = value; }
        }

        /// <summary>
        /// Gets the collection of arbitrary build tags.
        /// </summary>
        public TagCollection Tags
        {
            get { return tags; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to prevent to overwrite output metadata
        /// with metadata having the same assembly name and 'PostSharp' copyright.
        /// </summary>
        public bool PreventOverwriteAssemblyNames
        {
            get { return preventOverwriteAssemblyNames; }
            set { preventOverwriteAssemblyNames = value; }
        }
    }
}
