using System;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Encapsulates the parameters of the task manager needed to process a project.
    /// </summary>
    [Serializable]
    public sealed class ProjectInvocation
    {
        private readonly ProjectInvocationParameters invocationParameters;
        private readonly ModuleLoadStrategy moduleLoadStrategy;

        /// <summary>
        /// Initializes a new <see cref="ProjectInvocation"/>.
        /// </summary>
        /// <param name="invocationParameters">Parameters of the task manager that are passed to all dependent
        /// tasks.</param>
        /// <param name="moduleLoadStrategy">Work queue in charge of loading modules, passed to all dependent
        /// tasks.</param>
        public ProjectInvocation(ProjectInvocationParameters invocationParameters, ModuleLoadStrategy moduleLoadStrategy)
        {
            ExceptionHelper.AssertArgumentNotNull(moduleLoadStrategy, "moduleLoadStrategy");
            ExceptionHelper.AssertArgumentNotNull(invocationParameters, "invocationParameters");

            this.invocationParameters = invocationParameters;
            this.moduleLoadStrategy = moduleLoadStrategy;

        }

        /// <summary>
        /// Gets the <see cref="ModuleLoadStrategy"/>, passed to all dependent tasks.
        /// </summary>
        public ModuleLoadStrategy ModuleLoadStrategy
        {
            get { return moduleLoadStrategy; }
        }

        /// <summary>
        /// Gets the <see cref="ProjectInvocationParameters"/> of the task manager that are passed to all dependent
        /// tasks.
        /// </summary>
        public ProjectInvocationParameters InvocationParameters
        {
            get { return invocationParameters; }
        }
    }
}
