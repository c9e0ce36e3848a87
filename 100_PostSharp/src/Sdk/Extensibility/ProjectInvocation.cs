using System;
using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility
{
  /// <summary>
  /// Wraps information needed to build a project.
  /// </summary>
  [Serializable]
  public sealed class ProjectInvocation
  {
    private readonly ProjectInvocationParameters invocationParameters;
    /// <summary>
    /// Initializes a new <see cref="ProjectInvocation"/>.
    /// </summary>
    /// <param name="invocationParameters">Invocation parameters.</param>
    public ProjectInvocation( ProjectInvocationParameters invocationParameters )
    {
      this.invocationParameters = invocationParameters;
    }

    /// <summary>
    /// Gets the invocation parameters.
    /// </summary>
    public ProjectInvocationParameters InvocationParameters
    {
      get { return this.invocationParameters; }
    }
  }

    /// <summary>
    /// Parameters of a project build. Valid instances are passed to the constructor of <see cref="ProjectInvocation"/>.
    /// </summary>
    [Serializable]
    public sealed class ProjectInvocationParameters
    {
        private readonly IList<string> projectConfigurationFiles;


        private readonly PropertyCollection properties = new PropertyCollection();

        /// <summary>
        /// Initializes a new <see cref="ProjectInvocationParameters"/>.
        /// </summary>
        /// <param name="projectConfigurationFiles">Project configuration files. If you specify more than one
        /// file they will be merged.</param>
        public ProjectInvocationParameters( IList<string> projectConfigurationFiles )
        {
            this.projectConfigurationFiles = projectConfigurationFiles;
            this.AddIns = new Set<string>();
        }

        /// <summary>
        /// A collection of properties. Used to override the project properties specified
        /// in <see cref="ProjectConfigurationFiles"/>.
        /// </summary>
        public PropertyCollection Properties
        {
            get { return this.properties; }
        }




        /// <summary>
        /// Project configuration files. If you specify more than one
        /// file they will be merged.
        /// </summary>
        public IList<string> ProjectConfigurationFiles
        {
            get { return this.projectConfigurationFiles; }
        }

        /// <summary>
        /// A value indicating whether project dependencies should be processed before the current project.
        /// </summary>
        public bool ProcessDependenciesFirst { get; set; }

        public bool PreventOverwriteAssemblyNames { get; set; }

        /// <summary>
        /// Indicates whether the process can recover from intermittent failure.
        /// </summary>
        public bool AllowIntermittentFailureRecovery { get; set; }
    
        /// <summary>
        /// Gets the list of add-ins pertaining to the tasks and services to activate for this project.
        /// </summary>
        public Set<string> AddIns { get; private set; }
    }
}
