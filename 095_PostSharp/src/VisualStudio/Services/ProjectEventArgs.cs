/*
 * Carries a single Visual Studio project as immutable event data, and the Required contract
 * rejects a null project.
 */
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public class ProjectEventArgs
        : EventArgs,
          IImmutable
    {
        public ProjectEventArgs([Required] Project project)
        {
            this.Project = project;
        }

        /// <summary>
        /// The project is held as a reference, not owned as part of this object.
        /// </summary>
        [Reference]
        public Project Project { get; }
    }
}
