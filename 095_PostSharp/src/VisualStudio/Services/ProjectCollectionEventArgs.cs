/*
 * Carries a sequence of Visual Studio projects as immutable event data; the protected constructor
 * means only derived classes can create instances.
 */
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public class ProjectCollectionEventArgs : System.EventArgs,
        IImmutable
    {
        public IEnumerable<Project> Projects { get; }
        /// <summary>
        /// The Required contract rejects a null sequence before the body runs.
        /// </summary>
        protected ProjectCollectionEventArgs([Required] IEnumerable<Project> projects)
        {
            this.Projects = projects;
        }
    }
}
