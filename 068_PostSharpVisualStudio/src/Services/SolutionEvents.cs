/*
 * Event-argument types that carry Visual Studio automation projects, one for a single project and
 * one for a sequence, both declared immutable through PostSharp.
 */
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    public class ProjectEventArgs : System.EventArgs
    {
        /// <summary>
        /// [Required] rejects a null project when the object is constructed.
        /// </summary>
        public ProjectEventArgs([Required] Project project)
        {
            Project = project;
        }

        /// <summary>
        /// Marks the project as referenced, not owned, by this immutable object.
        /// </summary>
        [Reference]
        public Project Project { get; }
        
    }

    [Immutable]
    public class ProjectCollectionEventArgs : System.EventArgs
    {
        public ProjectCollectionEventArgs([Required] IEnumerable<Project> projects)
        {
            Projects = projects;
        }

        public IEnumerable<Project> Projects { get; }        
    }
}
